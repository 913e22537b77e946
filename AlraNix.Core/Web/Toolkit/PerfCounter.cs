using System.Runtime.InteropServices;

namespace AlraNix.Web.Toolkit
{
  /// <summary>
  /// A performance counter using QueryPerformanceCounter in the Win32 API core
  /// </summary>
  //I am intentionally using DllImport here for this, as the Win32 counter is low overhead
  //as compared to the Framework functions such as StopWatch
    public struct PerfCounter
    {
        /// <summary>
        /// Raw tick count from QueryPerformanceCounter, only meaningful when subtracted from a
        /// later reading.
        /// </summary>
        private long _start; //this is private, as it doesn't mean anything :-)

        /// <summary>
        /// The P/Invoke to Kernel32.dll ties this type to Windows.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(ref long performanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(ref long frequency);

        /// <summary>
        /// Starts the timer
        /// </summary>
        public void Start()
        {
            // If the call fails, _start stays 0 and Finish measures from counter zero.
            _start = 0;
            QueryPerformanceCounter(ref _start);
        }
        /// <summary>
        /// Ends the timer and returns the timed amount in seconds.
        /// </summary>
        /// <returns>Time in seconds</returns>
        public float Finish()
        {
            long counter =0;

            QueryPerformanceCounter(ref counter);

            long delay =0;
            QueryPerformanceFrequency(ref delay);

            // Ticks divided by ticks per second gives seconds; for example 5,000,000 ticks at a
            // frequency of 10,000,000 is 0.5.
            return  ((float)(counter - _start))/((float)delay);
        }
    }
}
