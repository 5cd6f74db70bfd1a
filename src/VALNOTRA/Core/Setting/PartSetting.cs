/*
 * Keeps setting values in one string-keyed dictionary, locked on every access; subclass properties
 * read and write through these indexers.
 */
using System.Collections.Generic;

namespace VALNOTRA.Core.Setting
{
    /// <summary>
    /// 部件配置基类：配置值按键保存
    /// </summary>
    public class PartSetting
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public object this[string key]
        {
            get { return this[key, null]; }
            set { lock (m_values) m_values[key] = value; }
        }

        /// <summary>
        /// 未设置过的键返回 defaultValue
        /// </summary>
        public object this[string key, object defaultValue]
        {
            get
            {
                object value;
                lock (m_values)
                {
                    // A key explicitly set to null reads back as null, not as defaultValue; a null
                    // key makes the dictionary throw ArgumentNullException.
                    return m_values.TryGetValue(key, out value) ? value : defaultValue;
                }
            }
        }
    }
}
