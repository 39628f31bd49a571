using System;

namespace AuroraSaver
{
    /// <summary>Smooth closed curve through (x, y) points, scaled and shifted into view.</summary>
    class Curve
    {
        readonly float[] xy;
        readonly float scale, shift;

        public Curve(float[] xy, float scale, float shift)
        {
            this.xy = xy;
            this.scale = scale;
            this.shift = shift;
        }

        /// <summary>Point at u; one whole turn per unit of u, so any u wraps.</summary>
        public V3 At(float u)
        {
            int n = xy.Length / 2;
            float f = (u - (float)Math.Floor(u)) * n;
            int i = Math.Min((int)f, n - 1);
            float s = f - i;
            // Uniform Catmull-Rom through the neighbours, indices wrapped: passes every point
            // with a continuous tangent, closing the outline.
            int i0 = (i + n - 1) % n, i2 = (i + 1) % n, i3 = (i + 2) % n;
            float x = Cr(xy[2 * i0], xy[2 * i], xy[2 * i2], xy[2 * i3], s);
            float y = Cr(xy[2 * i0 + 1], xy[2 * i + 1], xy[2 * i2 + 1], xy[2 * i3 + 1], s);
            return new V3(x * scale, y * scale + shift, 0);
        }

        static float Cr(float p0, float p1, float p2, float p3, float s)
        {
            return 0.5f * (2 * p1 + (p2 - p0) * s + (2 * p0 - 5 * p1 + 4 * p2 - p3) * s * s
                + (3 * p1 - p0 - 3 * p2 + p3) * s * s * s);
        }
    }
}
