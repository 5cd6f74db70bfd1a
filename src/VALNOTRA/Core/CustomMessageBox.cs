/*
 * Shows a modal error dialog with an OK button, blocking the calling thread until it is dismissed.
 */
using System.Windows.Forms;

namespace VALNOTRA.Core
{
    public static class CustomMessageBox
    {
        /// <summary>
        /// 模态错误提示框
        /// </summary>
        public static void Error(string text)
        {
            MessageBox.Show(text, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
