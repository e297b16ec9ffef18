/*
 * Measures elapsed time in TimeSpan ticks, using the Windows high-resolution performance counter
 * when the static constructor finds one and DateTime.UtcNow otherwise. A caller takes a start
 * value from Current and later passes it to Duration. The start value's units depend on the mode,
 * so it is only meaningful when handed back to Duration.
 */
namespace ObnoLia
{
    using System;
    using System.Runtime.InteropServices;

    internal static class Timer
    {
        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        static Timer()
        {
            long frequency;
            // Without kernel32 (Mono on Linux) the import throws and the fallback is used.
            bool counter;
            try { counter = QueryPerformanceFrequency(out frequency); }
            catch (TypeLoadException) { counter = false; frequency = 0; }
            // A zero factor is the flag that Current and Duration both test to choose the DateTime
            // path.
            if(!counter)
            {
                m_TicksPerCount = 0;
                return;
            }
            // Ticks (100 ns) per counter count, kept as a double. For example, a 3,000,000 Hz
            // counter gives 10,000,000 / 3,000,000 ≈ 3.33, which Duration multiplies by the
            // counted difference.
            m_TicksPerCount = TimeSpan.TicksPerSecond;
            m_TicksPerCount /= frequency;
        }

        public static long Current()
        {
            if (m_TicksPerCount == 0)
            {
                return DateTime.UtcNow.Ticks;
            }

            long value;   
            QueryPerformanceCounter(out value);
            return value;
        }

        public static long Duration(long start)
        {
            if (m_TicksPerCount == 0)
            {
                return DateTime.UtcNow.Ticks - start;
            }

            long value;   
            QueryPerformanceCounter(out value);
            double current = value - start;
            return (long)(current * m_TicksPerCount);
        }

        private static double m_TicksPerCount;
    }
}
