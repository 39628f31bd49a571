using System;
using Xunit;

namespace AuroraSaver
{
    public class MathTests
    {
        static void Near(V3 e, V3 a)
        {
            Assert.True((e - a).Len < 1e-4f, $"expected ({e.X},{e.Y},{e.Z}), got ({a.X},{a.Y},{a.Z})");
        }

        [Fact]
        public void RotFollowsQvQStarConvention()
        {
            // A quarter turn about +z takes +x to +y; a product rotates by its right factor first.
            Q z = Q.Axis(new V3(0, 0, 2), (float)Math.PI / 2);
            Q x = Q.Axis(new V3(1, 0, 0), (float)Math.PI / 2);
            Near(new V3(0, 1, 0), Choreo.Rot(z, new V3(1, 0, 0)));
            // x takes +y to +z, which z leaves; z first would give -x.
            Near(new V3(0, 0, 1), Choreo.Rot(z * x, new V3(0, 1, 0)));
        }

        [Fact]
        public void SlerpReturnsEndsAndTakesShortWay()
        {
            Q a = Q.Axis(new V3(0, 1, 0), 0.4f), b = Q.Axis(new V3(0.3f, 1, 0.1f), 2.5f);
            Q nb = new Q(-b.X, -b.Y, -b.Z, -b.W);
            V3 v = new V3(1, 2, 3);
            Near(Choreo.Rot(a, v), Choreo.Rot(Q.Slerp(a, b, 0), v));
            Near(Choreo.Rot(b, v), Choreo.Rot(Q.Slerp(a, b, 1), v));
            Near(Choreo.Rot(Q.Slerp(a, b, 0.5f), v), Choreo.Rot(Q.Slerp(a, nb, 0.5f), v));
            // Halfway between a quarter turn and none is an eighth turn, not the long way round.
            Q h = Q.Slerp(Q.Id, Q.Axis(new V3(0, 0, 1), -(float)Math.PI / 2), 0.5f);
            Near(new V3((float)Math.Sqrt(0.5), -(float)Math.Sqrt(0.5), 0), Choreo.Rot(h, new V3(1, 0, 0)));
        }

        [Fact]
        public void CurvePassesItsPointsAndWraps()
        {
            Curve c = new Curve(new float[] { 1, 0, 0, 1, -1, 0, 0, -1 }, 0.5f, 0.1f);
            Near(new V3(0.5f, 0.1f, 0), c.At(0));
            Near(new V3(0, 0.6f, 0), c.At(0.25f));
            Near(c.At(0.3f), c.At(7.3f));
            Near(c.At(0.3f), c.At(-0.7f));
            // Closed and smooth: the end meets the start.
            Near(c.At(0), c.At(0.99999f));
        }
    }
}
