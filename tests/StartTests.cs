/*
 * Checks the startup path: one test sends two frames through Program.Frame and compares the
 * printed summary with a separately built Choreo, and the other checks Settings parsing and
 * defaults.
 */
using System;
using System.IO;
using Xunit;

namespace AuroraSaver
{
    public class StartTests
    {
        [Fact]
        public void FrameHandsChoreoResultToRenderer()
        {
            StringWriter o = new StringWriter();
            Renderer r = new Renderer(o);
            Settings st = Settings.Load(Path.Combine(AppContext.BaseDirectory, "AuroraSaver.ini"));
            Choreo c = new Choreo(r.Width / (float)r.Height, st);
            Program.Frame(c, r, 100.4);
            // Both times floor to second 100, so the renderer prints only the first frame, which
            // Assert.Single relies on.
            Program.Frame(c, r, 100.9);

            // 16/9 equals 1920/1080 and the settings match, so this evaluation at 100.4 should
            // reproduce the drawn frame.
            Choreo e = new Choreo(16f / 9f, st);
            Pose[] ps; float sw;
            int n = e.Evaluate(100.4, out ps, out sw);
            string line = o.ToString();
            // One line a second of clock time, with the count, swoop and palette computed.
            Assert.Single(line.Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.StartsWith($"t=100.4s n={n} swoop={sw:F2} pal={e.Palette(100.4)[0]:F3},", line);
            Assert.Contains($"wolf ({ps[0].P.X:F2},", line);
        }

        [Fact]
        public void SettingsFileValuesAndDefaults()
        {
            string path = Path.GetTempFileName();
            // Spaces around the equals sign are trimmed, and "soon" fails to parse, so
            // SceneSeconds keeps 30.
            File.WriteAllText(path, "DensityScale = 1.5\nSceneSeconds=soon\n");
            Settings st = Settings.Load(path);
            File.Delete(path);
            Assert.Equal((1.5f, 30f), (st.DensityScale, st.SceneSeconds));
            // The file is gone, so every value is the default.
            Settings none = Settings.Load(path);
            Assert.Equal((1f, 30f), (none.DensityScale, none.SceneSeconds));
        }
    }
}
