using System;
using System.Windows.Forms;

namespace DescargaSatFiel
{
    internal static class Utils
    {
        /// <summary>
        /// Starts a timer that ticks every given number of seconds; each caller stops it in its
        /// own tick, so it fires once.
        /// </summary>
        public static Timer Timer(int segundos, EventHandler tick)
        {
            Timer timer = new Timer { Interval = segundos * 1000 };
            timer.Tick += tick;
            timer.Start();
            return timer;
        }
    }
}
