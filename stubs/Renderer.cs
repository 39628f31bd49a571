// Stand-in for the OpenGL renderer: drawing needs a GPU device and is not rebuilt here. It takes
// each frame as the renderer would and prints a short summary of it, at most one line a second.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace AuroraSaver
{
    /// <summary>Renderer stand-in with a fixed surface; prints what it is handed.</summary>
    class Renderer
    {
        public readonly int Width = 1920, Height = 1080;
        static readonly string[] NAMES = { "dog", "buck", "fox", "wolf", "child", "mallard", "fish", "rabbit", "owl", "acorn-lantern" };
        readonly TextWriter o;
        long sec = long.MinValue;

        public Renderer(TextWriter o) { this.o = o; }

        public void Draw(double t, Choreo c, Pose[] ps, int n, float[] pal, float swoop)
        {
            long s = (long)Math.Floor(t);
            if (s == sec) return;
            sec = s;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(CultureInfo.InvariantCulture, "t={0:F1}s n={1} swoop={2:F2} pal=", t, n, swoop);
            for (int i = 0; i < pal.Length; i++) sb.AppendFormat(CultureInfo.InvariantCulture, i == 0 ? "{0:F3}" : ",{0:F3}", pal[i]);
            for (int i = 0; i < Math.Min(n, 3); i++)
            {
                int k = c.Kind[i];
                sb.AppendFormat(CultureInfo.InvariantCulture, " | {0} ({1:F2},{2:F2},{3:F2}) size={4:F3}",
                    NAMES[k], ps[i].P.X, ps[i].P.Y, ps[i].P.Z, ps[i].S * c.KindSize(k));
            }
            o.WriteLine(sb.ToString());
        }
    }
}
