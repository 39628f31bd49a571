using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace AuroraSaver
{
    /// <summary>Start: loads the settings and runs the frame loop until stopped.</summary>
    static class Program
    {
        static void Main()
        {
            Settings st = Settings.Load(Path.Combine(AppContext.BaseDirectory, "AuroraSaver.ini"));
            Renderer r = new Renderer(Console.Out);
            Choreo c = new Choreo(r.Width / (float)r.Height, st);
            Stopwatch sw = Stopwatch.StartNew();
            // A screensaver stops on a key; with no terminal for input it runs until the process
            // is ended.
            while (Console.IsInputRedirected || !Console.KeyAvailable)
            {
                Frame(c, r, sw.Elapsed.TotalSeconds);
                Thread.Sleep(33);
            }
        }

        /// <summary>One frame at clock time t: evaluates the choreography and hands it to the renderer.</summary>
        public static void Frame(Choreo c, Renderer r, double t)
        {
            Pose[] ps; float swoop;
            int n = c.Evaluate(t, out ps, out swoop);
            r.Draw(t, c, ps, n, c.Palette(t), swoop);
        }
    }
}
