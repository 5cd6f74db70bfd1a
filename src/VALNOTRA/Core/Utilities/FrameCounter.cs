/*
 * Measures frame rate over a sliding window. AddOne stores a Stopwatch timestamp for each frame
 * and keeps only the newest window of them. FrameRate divides the number of intervals between the
 * kept stamps by the time they span.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace VALNOTRA.Core.Utilities
{
    /// <summary>
    /// 帧率统计：最近 window 帧的每秒帧数
    /// </summary>
    public class FrameCounter
    {
        private readonly Queue<long> m_frameTimes = new Queue<long>();
        private readonly int m_window;
        private long m_lastTime;

        public FrameCounter(int window)
        {
            m_window = window;
        }

        public void AddOne()
        {
            lock (m_frameTimes)
            {
                m_lastTime = Stopwatch.GetTimestamp();
                m_frameTimes.Enqueue(m_lastTime);
                if (m_frameTimes.Count > m_window) m_frameTimes.Dequeue();
            }
        }

        public double FrameRate
        {
            get
            {
                lock (m_frameTimes)
                {
                    if (m_frameTimes.Count < 2) return 0;
                    // E.g. window 5 with stamps at 0.0, 0.1 … 0.4 s gives 4 / 0.4 = 10 fps; with a
                    // window below 2 the result is always 0.
                    return (m_frameTimes.Count - 1) * (double)Stopwatch.Frequency / (m_lastTime - m_frameTimes.Peek());
                }
            }
        }
    }
}
