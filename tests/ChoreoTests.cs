/*
 * xUnit tests that build a Choreo for a 16:9 view and probe it at chosen clock times, checking
 * scene timing, palette blending, the lane, wheel and quilt layouts and the cross-fade between
 * scenes. Make and Eval are the shared helpers every test goes through, and the expected times are
 * worked out from the scene length each test passes to Make.
 */
using System;
using System.Linq;
using Xunit;

namespace AuroraSaver
{
    public class ChoreoTests
    {
        static Choreo Make(float sec, float dens = 1f)
        {
            return new Choreo(16f / 9f, new Settings { DensityScale = dens, SceneSeconds = sec });
        }

        /// <summary>
        /// Keeps only the first n poses that Evaluate reports, so the checks see just that count.
        /// </summary>
        static Pose[] Eval(Choreo c, double t, out int n, out float swoop)
        {
            Pose[] ps;
            n = c.Evaluate(t, out ps, out swoop);
            return ps.Take(n).ToArray();
        }

        [Fact]
        public void TimelineLoopsScenesAndBlendsOverLastSeconds()
        {
            Choreo c = Make(20f);
            int s; float l, b;
            // With 20 s scenes, t = 45 is scene 2 at 5 s in, and 61 wraps past three scenes (60 s)
            // back to scene 0.
            c.Timeline(45, out s, out l, out b);
            Assert.Equal((2, 5f, 0f), (s, l, b));
            c.Timeline(61, out s, out l, out b);
            Assert.Equal(0, s);
            c.Timeline(15.4, out s, out l, out b);
            Assert.Equal(0f, b);
            // These values fit a blend over a scene's last 4.5 s: 17.75 lies midway between 15.5
            // and 20.
            c.Timeline(17.75, out s, out l, out b);
            Assert.Equal(0.5f, b, 4);
            c.Timeline(19.99, out s, out l, out b);
            Assert.True(b > 0.99f && s == 0);
        }

        [Fact]
        public void PaletteBlendsTowardNextScene()
        {
            Choreo c = Make(20f);
            // Channel 0 is 0.10 in scene 0 and 0.05 in scene 1, so half-blended it reads 0.075.
            Assert.Equal(0.10f, c.Palette(1)[0], 5);
            Assert.Equal(0.075f, c.Palette(17.75)[0], 4);
            Assert.Equal(0.05f, c.Palette(21)[0], 5);
            // Scene 2 blends back to scene 0.
            Assert.Equal(0.20f, c.Palette(57.75)[0], 4);
        }

        [Fact]
        public void LanesWalkInAlternatingDirectionsAndWrap()
        {
            Choreo c = Make(20f);
            int n, n2; float sw;
            Pose[] p0 = Eval(c, 5, out n, out sw);
            Pose[] p1 = Eval(c, 5.5, out n, out sw);
            // Aspect 16:9: ceil(2.3 / 0.27) + 1 lanes of ceil((2 * 16/9 + 0.9) / 0.36) walkers.
            Assert.Equal(10 * 13, n);
            // Despite its name, half is the full strip width; walkers stay within half of it
            // either side of 0.
            float half = 2f * 16f / 9f + 0.9f;
            Assert.All(p0, p => Assert.InRange(p.P.X, -half / 2, half / 2));
            int per = 13, fwd = 0, back = 0;
            for (int i = 0; i < n; i++)
            {
                float dx = p1[i].P.X - p0[i].P.X;
                // A wrap jumps by a whole strip; otherwise the sign gives the direction.
                if (Math.Abs(dx) > half / 2) dx = -dx;
                // Even lanes should move toward +x and odd lanes toward -x; every walker must
                // match.
                if ((i / per) % 2 == 0 ? dx > 0 : dx < 0) fwd++; else back++;
            }
            Assert.Equal((n, 0), (fwd, back));
            // Doubling the spacing, or narrowing the view to 4:3, has to cut the count.
            Eval(Make(20f, 2f), 5, out n2, out sw);
            Assert.True(n2 < n / 3);
            Eval(new Choreo(4f / 3f, new Settings { SceneSeconds = 20f }), 5, out n2, out sw);
            Assert.True(n2 < n);
        }

        [Fact]
        public void WheelHasLeaderPairAndRingsTurnInAlternateDirections()
        {
            Choreo c = Make(20f);
            int n; float sw;
            Pose[] p0 = Eval(c, 22, out n, out sw);
            Pose[] p1 = Eval(c, 25, out n, out sw);
            // At 22 s the wheel scene has no blend yet; in the renderer's name table kinds 3 and 7
            // are wolf and rabbit.
            Assert.Equal((3, 7), (c.Kind[0], c.Kind[1]));
            Assert.Equal(-0.28f, p0[0].P.X, 4);
            Assert.Equal(0.62f, p0[1].P.X, 4);
            // Ring 0 holds 7 characters from slot 2, ring 1 the next 13.
            Assert.True(Turn(p0[2], p1[2], 22, 25) > 0.1f);
            Assert.True(Turn(p0[9], p1[9], 22, 25) < -0.1f);
        }

        /// <summary>
        /// IEEERemainder wraps the change into about ±π, so crossing the atan2 seam does not read
        /// as a near-full turn.
        /// </summary>
        static float Turn(Pose a, Pose b, float ta, float tb)
        {
            float d = Angle(b, tb) - Angle(a, ta);
            return (float)Math.IEEERemainder(d, 2 * Math.PI);
        }

        static float Angle(Pose p, float t)
        {
            // Wheel centre the test assumes, drifting sideways with time; dy is rescaled before
            // atan2.
            float cx = 0.15f * 16f / 9f * (float)Math.Sin(0.05 * t);
            return (float)Math.Atan2((p.P.Y - 1.08f) / 0.92f, p.P.X - cx);
        }

        [Fact]
        public void QuiltPeelsIntoRibbonThatBecomesWolfAndReturns()
        {
            // Scene 2 runs from 80 s; its reveal clock is local + 4.5 and cycles every 19 s.
            Choreo c = Make(40f);
            int n; float sw;
            Pose[] quilt = Eval(c, 95.5, out n, out sw);
            // Worked: ceil(15.13) = 16 columns and ceil(8.51) = 9 rows, 144 cells; mid is 4 * 16 +
            // 8 = 72.
            int cols = (int)Math.Ceiling(2f * 16f / 9f / 0.235f), rows = (int)Math.Ceiling(2f / 0.235f);
            Assert.Equal(cols * rows, n);
            Assert.Equal(0f, sw);
            int mid = rows / 2 * cols + cols / 2;
            // Flake centre is band 1, a corner lies outside it (band 3, or 4 for a spark).
            Assert.Equal(2.85f, quilt[mid].Tint, 4);
            Assert.True(quilt[0].Tint >= 6.85f - 1e-4f);

            // Peel-off starts at the centre: at cycle 4 s the centre has left, the corner not yet.
            Pose[] peel = Eval(c, 98.5, out n, out sw);
            Assert.True(peel[mid].Tint < 2.1f && peel[0].Tint > 6.8f);

            // Cycle times: 100.5 gives (20.5 + 4.5) mod 19 = 6 s, 106.5 gives 12 s.
            Pose[] fig8 = Eval(c, 100.5, out n, out sw);
            Pose[] wolf = Eval(c, 106.5, out n, out sw);
            Assert.Equal(1f, sw, 4);
            // Centre strand: the figure-eight spans x to 1.55, the wolf outline only to about 1.0.
            Assert.True(fig8.Where((p, k) => k % 3 == 2).Max(p => Math.Abs(p.P.X)) > 1.5f);
            Assert.InRange(wolf.Where((p, k) => k % 3 == 2).Max(p => Math.Abs(p.P.X)), 0.95f, 1.2f);
            // In wolf form every tint is a whole number.
            Assert.All(wolf, p => Assert.Equal(Math.Floor(p.Tint), p.Tint));

            // At cycle 18 s, before the blend starting at 115.5, the quilt and its tints are back.
            Pose[] back = Eval(c, 112.5, out n, out sw);
            Assert.Equal(0f, sw);
            for (int k = 0; k < n; k++) Assert.Equal(quilt[k].Tint, back[k].Tint, 4);
        }

        [Fact]
        public void CrossFadeGrowsInNewSlotsAndHandsOverTints()
        {
            Choreo c = Make(20f);
            int n0, n1, m; float sw;
            Eval(c, 1, out n0, out sw);
            Eval(c, 21, out n1, out sw);
            Pose[] early = Eval(c, 15.6, out m, out sw);
            // During a blend the slot count is the larger of the two scenes'.
            Assert.Equal(Math.Max(n0, n1), m);
            Assert.True(n1 > n0);
            // Slots beyond n0 exist only in scene 1: tiny just after the blend starts at 15.5,
            // grown by its end.
            Assert.All(early.Skip(n0), p => Assert.True(p.S < 0.01f));
            Pose[] late = Eval(c, 19.99, out m, out sw);
            Assert.All(late.Skip(n0), p => Assert.True(p.S > 0.05f));
            // Staggered: mid-blend, slots are at different points of their own blend.
            Pose[] mid = Eval(c, 17.75, out m, out sw);
            Assert.True(mid.Skip(n0).Max(p => p.S) > 5 * mid.Skip(n0).Min(p => p.S));

            // Wheel into quilt: no tint before each slot's midpoint, the quilt's bands after.
            Assert.All(Eval(c, 36, out m, out sw), p => Assert.Equal(0f, p.Tint));
            int nq;
            Eval(c, 45, out nq, out sw);
            Assert.All(Eval(c, 39.99, out m, out sw).Take(nq), p => Assert.True(p.Tint >= 2f));
        }

        [Fact]
        public void FinishGivesEachKindItsAnimation()
        {
            Choreo c = Make(20f);
            float lo = 1, hi = 0, dlo = 1;
            int dog = -1;
            // Steps through the wheel scene, which ends at 35 s and starts blending only at 35.5.
            for (double t = 20; t < 35; t += 0.1)
            {
                int n; float sw;
                Pose[] ps = Eval(c, t, out n, out sw);
                // The wolf leader howls: 0 between howls, up to 1 in one.
                lo = Math.Min(lo, ps[0].A); hi = Math.Max(hi, ps[0].A);
                // The rabbit has no animation; a dog's phase swings both ways.
                Assert.Equal(0f, ps[1].A);
                // Looked up once: the first slot of kind 0, a dog in the renderer's name table.
                if (dog < 0) dog = Array.IndexOf(c.Kind, 0);
                dlo = Math.Min(dlo, ps[dog].A);
            }
            Assert.Equal(0f, lo);
            Assert.True(dlo < -0.9f);
            Assert.True(hi > 0.99f);
        }
    }
}
