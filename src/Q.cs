using System;

namespace AuroraSaver
{
    /// <summary>Unit quaternion; rotates v as q v q*, see Choreo.Rot.</summary>
    struct Q
    {
        public float X, Y, Z, W;

        public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public static readonly Q Id = new Q(0, 0, 0, 1);

        public static Q Axis(V3 axis, float angle)
        {
            // Callers pass axes such as (0.3, 1, 0.1), so the axis is normalised here.
            V3 n = axis.Norm * (float)Math.Sin(angle * 0.5f);
            return new Q(n.X, n.Y, n.Z, (float)Math.Cos(angle * 0.5f));
        }

        // Hamilton product: (a * b) rotates by b first, then by a.
        public static Q operator *(Q a, Q b)
        {
            return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                         a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                         a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                         a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        public static Q Slerp(Q a, Q b, float t)
        {
            float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
            // q and -q are the same rotation; flipping b takes the short way round.
            if (d < 0) { d = -d; b = new Q(-b.X, -b.Y, -b.Z, -b.W); }
            float wa, wb;
            if (d > 0.9995f)
            {
                // Nearly equal: the sine weights lose precision, a normalised lerp is as good.
                wa = 1 - t; wb = t;
            }
            else
            {
                double th = Math.Acos(d), s = Math.Sin(th);
                wa = (float)(Math.Sin((1 - t) * th) / s);
                wb = (float)(Math.Sin(t * th) / s);
            }
            Q r = new Q(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
            float l = (float)Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z + r.W * r.W);
            return new Q(r.X / l, r.Y / l, r.Z / l, r.W / l);
        }
    }
}
