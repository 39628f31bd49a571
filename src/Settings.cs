using System.Globalization;
using System.IO;

namespace AuroraSaver
{
    /// <summary>User settings, read from a name=value file.</summary>
    class Settings
    {
        // Spacing of the characters: larger means fewer, bigger ones.
        public float DensityScale = 1f;
        // Length of each scene in seconds.
        public float SceneSeconds = 30f;

        /// <summary>
        /// Reads the file at path; a missing file, a missing line or a value that does not parse
        /// keeps that value's default.
        /// </summary>
        public static Settings Load(string path)
        {
            Settings st = new Settings();
            if (!File.Exists(path)) return st;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                float v;
                if (eq < 0 || !float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out v)) continue;
                string key = line.Substring(0, eq).Trim();
                if (key == "DensityScale") st.DensityScale = v;
                else if (key == "SceneSeconds") st.SceneSeconds = v;
            }
            return st;
        }
    }
}
