/*
 * Computes each frame's poses for a crowd of characters across three scenes that cycle in order:
 * drifting lanes, concentric rotating rings, and a grid that peels off into a looping ribbon.
 * Evaluate asks Timeline for the current scene and fills array a with it. Near the end of a scene
 * it also fills b with the next scene and blends the two, slot by slot, back into a. Finish then
 * adds spin, per-kind rotation and an animation value to a. The caller receives a itself, not a
 * copy. Ensure grows a, b and Kind together, and each slot's kind comes from a hash of its index,
 * so a slot keeps its kind across scenes.
 */
using System;

namespace AuroraSaver
{
    /// <summary>CPU scene choreography: evaluates per-character motion for a frame.</summary>
    class Choreo
    {
        public const float CAM_D = 3f;
        /// <summary>
        /// Number of character kinds; PickKind walks this many KWEIGHT entries.
        /// </summary>
        public const int KINDS = 10;
        /// <summary>
        /// Crossfade length in seconds at the end of every scene; Evaluate also uses it to keep the
        /// quilt's reveal clock continuous.
        /// </summary>
        const float TRANS = 4.5f;
        /// <summary>
        /// Period of Beat in seconds; each bar has two pulses.
        /// </summary>
        public const float BAR = 3.2f;
        public float Aspect;
        /// <summary>
        /// Density multiplies spacing and speed and divides character size, so raising it gives
        /// more, smaller characters.
        /// </summary>
        readonly float dens;
        readonly float sceneLen;

        // Kinds: 0 dog 1 buck 2 fox 3 wolf 4 child 5 mallard 6 fish 7 rabbit 8 owl 9 acorn-lantern
        static readonly float[] KWEIGHT = { .11f, .11f, .11f, .10f, .12f, .08f, .12f, .06f, .10f, .09f };
        /// <summary>
        /// Relative size per kind, read through KindSize with no bounds check.
        /// </summary>
        static readonly float[] KSIZE = { 1.20f, .95f, 1.25f, 1.10f, .95f, 1.15f, .70f, .90f, 1.05f, .70f };

        /// <summary>
        /// a is both the current scene's buffer and the returned output; b holds the incoming scene
        /// only while a crossfade runs.
        /// </summary>
        Pose[] a = new Pose[0], b = new Pose[0];
        public int[] Kind = new int[0];

        /// <summary>
        /// BuildCurves fills a static curve once, so later instances reuse it.
        /// </summary>
        public Choreo(float aspect, Settings st)
        {
            Aspect = aspect;
            dens = st.DensityScale;
            sceneLen = st.SceneSeconds;
            BuildCurves();
        }

        // ---------- utilities ----------
        static float Hash(int i, int salt) { double s = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453; return (float)(s - Math.Floor(s)); }
        /// <summary>
        /// Clamps to [0,1], then applies smoothstep; Smooth(0.5) = 0.5, and the slope is zero at
        /// both ends.
        /// </summary>
        static float Smooth(float x) { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3f - 2f * x); }
        static float Sin(double x) { return (float)Math.Sin(x); }
        static float Cos(double x) { return (float)Math.Cos(x); }
        /// <summary>
        /// Result is always in [0, m) for positive m, unlike %, e.g. Mod(-1, 3.2) = 2.2.
        /// </summary>
        static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }

        /// <summary>
        /// Zero before x = 0, rises over 0.35 s, then decays exponentially with a 0.85 s time
        /// constant.
        /// </summary>
        static float Env(float x)
        {
            if (x < 0) return 0;
            return Smooth(x / 0.35f) * (float)Math.Exp(-x / 0.85f);
        }
        /// <summary>
        /// Two pulses per bar, at 0 s and at 1.3 s, with the second at about half strength.
        /// </summary>
        public static float Beat(float t)
        {
            float u = Mod(t, BAR);
            return 0.85f * Env(u) + 0.4f * Env(u - 1.3f);
        }

        /// <summary>
        /// Walks the cumulative weights, whose sum is 1.00. For example, h = 0.25 passes 0.11 and
        /// 0.22 and stops at 0.33, giving kind 2. Falls back to 9 if rounding leaves h above the
        /// sum.
        /// </summary>
        static int PickKind(float h)
        {
            float c = 0;
            for (int k = 0; k < KINDS; k++) { c += KWEIGHT[k]; if (h < c) return k; }
            return 9;
        }
        /// <summary>
        /// Kinds 0 to 3 use the Bob gait; Facing adds kind 5 to the set that is turned to face its
        /// direction of travel.
        /// </summary>
        static bool Walker(int k) { return k <= 3; }
        static bool Facing(int k) { return k <= 3 || k == 5; }

        /// <summary>
        /// Golden-ratio fractions spread phases evenly, e.g. i = 2 gives 1.236 % 1 = 0.236.
        /// </summary>
        static float Hue(int i) { return (i * 0.618f) % 1f; }

        // 3.2 s dance gait, per-character beat offset.
        public const float GAIT = 3.2f;
        /// <summary>
        /// Result stays in [0,1]; the hue-based phase keeps neighbours out of step.
        /// </summary>
        static float Bob(int i, float t)
        {
            return 0.5f + 0.5f * Cos(2f * (GAIT * t + Hue(i) * 40f));
        }

        /// <summary>
        /// Never shrinks, and at least doubles, so a buffer of 100 asked for 150 becomes 200. Only
        /// new Kind slots are hashed, but slots 0 and 1 are reset to kinds 3 and 7 on every growth.
        /// </summary>
        void Ensure(int n)
        {
            if (a.Length >= n) return;
            int cap = Math.Max(n, a.Length * 2);
            Array.Resize(ref a, cap);
            Array.Resize(ref b, cap);
            int old = Kind.Length;
            Array.Resize(ref Kind, cap);
            for (int k = old; k < cap; k++) Kind[k] = PickKind(Hash(k, 1));
            Kind[0] = 3;
            if (cap > 1) Kind[1] = 7;
        }

        // ---------- timeline ----------
        public void Timeline(double t, out int scene, out float local, out float blend)
        {
            // The scene index advances every sceneLen seconds and wraps over 0,1,2. For example,
            // with C = 30 and t = 100, pos = 3, so scene 0 with local = 10 and blend 0. Blend
            // ramps from 0 to 1 over the last TRANS seconds.
            float C = sceneLen;
            double cyc = t / C, pos = Math.Floor(cyc);
            scene = (int)pos % 3;
            local = (float)(t - pos * C);
            blend = local > C - TRANS ? Smooth((local - (C - TRANS)) / TRANS) : 0f;
        }

        /// <summary>
        /// Each scene has nine colour values, interpolated toward the next scene's by the same
        /// blend as the poses.
        /// </summary>
        public float[] Palette(double t)
        {
            int s; float l, blend;
            Timeline(t, out s, out l, out blend);
            float[][] cols = {
                new[]{0.10f, 1.00f, 0.45f, 0.60f, 0.20f, 1.00f, 0.004f, 0.012f, 0.035f},
                new[]{0.05f, 0.85f, 1.00f, 1.00f, 0.20f, 0.65f, 0.006f, 0.010f, 0.040f},
                new[]{0.30f, 1.00f, 0.70f, 1.00f, 0.45f, 0.55f, 0.004f, 0.018f, 0.030f},
            };
            float[] cur = cols[s], nxt = cols[(s + 1) % 3], o = new float[9];
            for (int i = 0; i < 9; i++) o[i] = cur[i] + (nxt[i] - cur[i]) * blend;
            return o;
        }

        /// <summary>
        /// The null check makes repeated construction cheap; the curve's points and extra arguments
        /// are passed through unchanged.
        /// </summary>
        static void BuildCurves()
        {
            if (wolfShape != null) return;
            wolfShape = new Curve(new float[] {
                0.77f, -0.95f, 0.72f, -0.45f, 0.84f, -0.10f, 0.80f, 0.20f, 0.84f, 0.45f, 1.02f, 0.70f,
                1.20f, 0.92f, 1.10f, 0.99f, 0.88f, 0.88f, 0.78f, 0.93f, 0.74f, 1.16f, 0.62f, 0.90f,
                0.52f, 0.80f, 0.32f, 0.50f, 0.02f, 0.20f, -0.28f, -0.10f, -0.48f, -0.40f, -0.50f, -0.75f,
                -0.73f, -0.78f, -1.03f, -0.68f, -1.18f, -0.80f, -0.98f, -0.93f, -0.38f, -0.96f, 0.22f, -0.96f
            }, 0.84f, -0.02f);
        }

        // ---------- Scene A: conveyor walkers ----------
        int SceneLanes(bool toB, float t)
        {
            // d is the lane spacing and v the spacing along a lane, both scaled by density.
            float aw = Aspect, d = 0.27f * dens, v = 0.36f * dens;
            // Cover the camera's view past the edges.
            int lanes = (int)Math.Ceiling(2.3f / d) + 1;
            // Lane length, wider than the view so wrapping happens offscreen; with aspect 1.78 it
            // is 4.46, giving per = 13 and n = 130.
            float half = 2f * aw + 0.9f;
            int per = (int)Math.Ceiling(half / v);
            int n = lanes * per;
            Ensure(n);
            Pose[] arr = toB ? b : a;
            // gentle drift (whole studio sways)
            V3 studio = new V3(0.65f * aw * Sin(0.08 * t + 1), 0.45f * Sin(0.11 * t), 0f);
            // gentle camera push: ease in, ease back out, bounded
            float rate = 0.31415927f; // ~20 s cycle
            // The derivative, 1 + 0.6(1 − cos(rate·t)), stays between 1 and 2.2, so the warped
            // time never runs backward.
            float eff = t + 0.6f * (t - Sin(rate * t) / rate);
            // Ranges from 0 to 1 and back over one cycle.
            float push = 0.5f - 0.5f * Cos(rate * t);
            for (int lane = 0; lane < lanes; lane++)
            {
                float sy = -1.15f + lane * d;
                // Neighbouring lanes run in opposite directions.
                float dir = (lane % 2 == 0) ? 1f : -1f;
                float sp = (0.08f + 0.04f * Hash(lane, 3)) * dir;
                float len = half / per;
                float drift = 0.12f * Sin(lane * 2.1) - 0.04f;
                for (int k = 0; k < per; k++)
                {
                    int i = lane * per + k;
                    int kind = Kind[i];
                    // Wraps into [-half/2, half/2), so anyone leaving one edge re-enters at the
                    // other; the hash staggers lanes.
                    float p = Mod((k * len) + eff * sp + Hash(lane, 5) * half, half) - half / 2;
                    float wave = p * 1.6f + lane * 1.3f + t * 0.1f;
                    float py = sy + 0.05f * Sin(wave) + 0.02f * Sin(p * 3.7 - lane);
                    float pitch = 0.08f * Cos(wave);
                    // Vertical motion is chosen by kind: kind 5 sways, kind 4 floats higher,
                    // walkers get the small gait bob, and the rest sway slowly.
                    float bob = kind == 5 ? 0.05f * Sin(t * 0.9 + i) :
                                kind == 4 ? 0.09f + 0.05f * Sin(t * 0.7 + i) :
                                !Walker(kind) ? 0.02f * Sin(t * 0.8 + i * 0.9) : 0.01f * Bob(i, t);
                    V3 P = new V3(p, py + bob, drift);
                    // The beat is delayed 0.5 s per unit of distance from the swaying studio
                    // point, so pulses ripple outward.
                    float beat = Beat(t - ((P - studio).Len * 0.5f));
                    P += new V3(0, 0, 0.08f * beat + 0.03f * Sin(t * 0.4 + i) + 0.05f * push);

                    Q R;
                    if (Facing(kind))
                    {
                        // Characters on leftward lanes are turned 180° about Y so they face their
                        // travel.
                        Q flip = dir < 0 ? Q.Axis(new V3(0, 1, 0), MathF.PI) : Q.Id;
                        float wiggle = 0.25f * Sin(t * 0.21 + i);
                        float arch = kind == 5 ? 0.25f * Sin(wave) * dir :
                                     0.03f * Sin(GAIT * t + Hue(i) * 40f);
                        float tilt = kind == 5 ? 0.25f * Sin(t * 0.6 + i) : 0f;
                        // Rotations are multiplied in a fixed order: roll from slope and tilt,
                        // then arch, then flip, then wiggle; reordering changes the result.
                        R = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(pitch) * 0.6f * (kind == 5 ? 2.5f : 1f) + tilt)
                            * Q.Axis(new V3(1, 0, 0), arch) * flip
                            * Q.Axis(new V3(0, 1, 0), wiggle * dir);
                    }
                    else
                    {
                        // Non-facing kinds only turn slightly toward the lane direction and nod
                        // with the beat.
                        R = Q.Axis(new V3(0, 1, 0), dir * 0.25f + 0.15f * Sin(t * 0.3 + i * 0.7))
                            * Q.Axis(new V3(1, 0, 0), -0.08f * beat);
                    }

                    arr[i].P = P;
                    arr[i].R = R;
                    // Size goes inversely with density, pulses 5% with the beat and varies ±8% per
                    // slot.
                    arr[i].S = (0.105f / dens) * (1 + 0.05f * beat) * (0.92f + 0.16f * Hash(i, 9));
                    arr[i].Glow = 0.9f * beat + 0.4f * push;
                    arr[i].Calm = Facing(kind) ? 0.75f : 0.4f;
                }
            }
            return n;
        }

        // ---------- Scene B: flow wheel ----------
        const float WG = 0.29f;

        /// <summary>
        /// Slots 0 and 1 are two fixed large figures, and nine rings fill the remaining slots
        /// around centre C.
        /// </summary>
        int SceneWheel(bool toB, float t)
        {
            float aw = Aspect;
            V3 C = new V3(0.15f * aw * Sin(0.05 * t), 1.08f, -0.20f);
            // The outer radius exceeds the view's half-diagonal, so the rings fill the corners.
            float ri = 0.42f, ro = (float)Math.Sqrt(aw * aw + 4.4f) + 0.25f;
            int rings = 9;
            int[] cap = new int[rings];
            int n = 2;
            for (int r = 0; r < rings; r++)
            {
                float rr = ri + (ro - ri) * r / (rings - 1);
                // Count follows circumference over spacing, with a minimum of 6. The inner ring
                // with dens 1 gets round(2.111 / 0.29) = 7.
                cap[r] = Math.Max(6, (int)Math.Round(2 * Math.PI * rr * 0.8f / (WG * dens)));
                n += cap[r];
            }
            Ensure(n);
            Pose[] arr = toB ? b : a;
            float beat = Beat(t);
            // leader
            arr[0].P = new V3(-0.28f, -0.52f, 0.35f + 0.01f * Bob(0, t));
            arr[0].R = Q.Axis(new V3(0, 1, 0), -0.35f + 0.12f * Sin(t * 0.25));
            arr[0].S = 0.360f * (1 + 0.02f * beat);
            arr[0].Glow = beat; arr[0].Calm = 1;
            arr[1].P = new V3(0.62f, -0.62f, -0.3f);
            arr[1].R = Q.Axis(new V3(0, 1, 0), -0.35f + 0.06f * Sin(t * 0.15)) * Q.Axis(new V3(1, 0, 0), 0.18f);
            arr[1].S = 0.30f;
            arr[1].Glow = 0.5f + beat; arr[1].Calm = 1;

            int slot = 2;
            for (int r = 0; r < rings; r++)
            {
                float radius = ri + (ro - ri) * r / (rings - 1);
                float dir = r % 2 == 0 ? 1 : -1;
                // Rings alternate direction, and inner rings turn faster; radius 0.42 gives about
                // 0.072 rad/s.
                float rate = dir * 0.045f * (1.3f / (0.6f + radius * 0.5f));
                // The beat reaches outer rings later, 0.3 s per unit of radius.
                float rb = Beat(t - 0.3f * radius);
                int cnt = cap[r];
                for (int k = 0; k < cnt; k++)
                {
                    int kind = Kind[slot];
                    float ang = k / (float)cnt * MathF.Tau + rate * t + Hash(r, 7) * 6.28f;
                    float rr = radius * (1 + 0.015f * rb) + 0.03f * Sin(t * 0.5 + k);
                    // The ring is squashed to 92% in Y, and outer rings sit slightly further back.
                    V3 rel = new V3(rr * Cos(ang), rr * Sin(ang) * 0.92f,
                                    0.10f * Sin(ang * 2 + r) - 0.05f * r / rings);
                    V3 tangent = new V3(-Sin(ang) * dir, Cos(ang) * 0.92f * dir, 0);
                    float bob = Walker(kind) ? 0.01f * Bob(slot, t) : 0.015f * Sin(t * 0.9 + slot);
                    arr[slot].P = C + rel + new V3(0, bob, 0.06f * rb);
                    if (Facing(kind))
                    {
                        // Pitch follows the travel slope, clamped to ±0.55 rad, and is mirrored
                        // for leftward movers.
                        float pitch = Math.Max(-.55f, Math.Min(.55f, (float)Math.Atan2(tangent.Y, Math.Abs(tangent.X))));
                        arr[slot].R = Q.Axis(new V3(0, 0, 1), tangent.X < 0 ? -pitch : pitch)
                            * Q.Axis(new V3(0, 1, 0), tangent.X < 0 ? MathF.PI : 0)
                            * Q.Axis(new V3(0, 1, 0), 0.2f * Sin(t * 0.25 + slot) * (tangent.X < 0 ? -1 : 1));
                    }
                    else
                    {
                        arr[slot].R = Q.Axis(new V3(0, 0, 1), 0.2f * Sin(t * 0.25 + slot))
                            * Q.Axis(new V3(0, 1, 0), 0.3f * Sin(t * 0.4 + slot * 1.3));
                    }
                    // Outer rings are drawn larger, from 0.8 to 1.05 times the base size.
                    arr[slot].S = (0.105f / dens) * (0.8f + 0.25f * r / (rings - 1)) * (1 + 0.05f * rb)
                        * (0.92f + 0.16f * Hash(slot, 9));
                    arr[slot].Glow = rb;
                    arr[slot].Calm = Facing(kind) ? 0.8f : 0.5f;
                    slot++;
                }
            }
            return n;
        }

        // ---------- timed reveal ----------
        const float MORPHW = 2.5f, CYC = 19f;
        static Curve wolfShape;

        /// <summary>
        /// Quaternion rotation of v by v + 2w(u×v) + u×(2u×v); the result is a pure rotation only
        /// if q has unit length.
        /// </summary>
        public static V3 Rot(Q q, V3 v)
        {
            V3 u = new V3(q.X, q.Y, q.Z), t = V3.Cross(u, v) * 2;
            return v + t * q.W + V3.Cross(u, t);
        }

        /// <summary>
        /// Blends a time-varying figure-eight toward the stored curve by morph. The curve parameter
        /// is th/τ, so one turn of th traces it once. The overall sway shrinks as morph grows.
        /// </summary>
        static V3 Loop(float th, float morph, float t)
        {
            float s = Sin(th), c = Cos(th);
            V3 fig8 = new V3(1.55f * c, 0.62f * s * (1 + 0.2f * Sin(2 * th + t * 0.6)) + 0.1f * Sin(3 * th - t * 0.8),
                             0.42f * Sin(2 * th) + 0.15f * Cos(3 * th + t * 0.5));
            V3 shp = wolfShape.At(th / MathF.Tau);
            V3 wolf = new V3(shp.X, shp.Y, 0.12f * Sin(3 * th));
            V3 P = V3.Lerp(fig8, wolf, morph);
            return Rot(Q.Axis(new V3(0.3f, 1, 0.1f), 0.3f * Sin(t * 0.17) * (1 - 0.7f * morph))
                * Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.13 + 1) * (1 - 0.7f * morph))
                * Q.Axis(new V3(0, 0, 1), 0.06f * Sin(t * 0.15) * morph), P);
        }
        /// <summary>
        /// Zero for the first 8 s of each 19 s cycle, ramps over 2.5 s, and then holds at 1.
        /// </summary>
        static float Morph(float c) { return c < 8f ? 0f : c < 8f + MORPHW ? Smooth((c - 8f) / MORPHW) : 1f; }

        // swoop strength over the reveal cycle
        public float SwoopAmount(float lt)
        {
            // Piecewise profile: 0 until 2.5 s, rises until 5.5 s, holds until 13.5 s, falls until
            // 16.5 s, then 0 until 19 s.
            float c = Mod(lt, CYC);
            if (c < 2.5f) return 0;
            if (c < 2.5f + 3f) return Smooth((c - 2.5f) / 3f);
            if (c < 13.5f) return 1;
            if (c < 13.5f + 3f) return 1 - Smooth((c - 13.5f) / 3f);
            return 0;
        }

        static int FlakeCell(V3 g)
        {
            // Signed distance to a disc of radius 0.26, combined by min with six arms below.
            float b = g.Len - 0.26f;
            for (int j = 0; j < 6; j++)
            {
                float th = j * MathF.Tau / 6f;
                float t, pd = Seg(g.X, g.Y, 0, 0, 1.05f * Cos(th), 0.97f * Sin(th), out t);
                // Arm half-width tapers from 0.15 at the centre to 0.11 at the tip.
                b = Math.Min(b, pd - (0.15f - 0.04f * t));
            }
            // Returns 1 inside the shape, 2 in a 0.12-wide band just outside it, and 0 elsewhere.
            return b < 0 ? 1 : (b < 0.12f ? 2 : 0);
        }

        static float Seg(float px, float py, float ax, float ay, float bx, float by, out float h)
        {
            float dx = bx - ax, dy = by - ay;
            // h is the clamped projection parameter: 0 at a, 1 at b.
            h = Math.Max(0, Math.Min(1,
                ((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy)));
            float ex = px - ax - dx * h, ey = py - ay - dy * h;
            return (float)Math.Sqrt(ex * ex + ey * ey);
        }

        // ---------- Scene C: flake quilt ----------
        int SceneQuilt(bool toB, float t, float lt)
        {
            // Grid sized to the view; with aspect 1.78 it has 16 columns and 9 rows, so n = 144.
            float aw = Aspect, half = 1.0f, pitch = 0.235f * dens;
            int cols = (int)Math.Ceiling(2f * aw / pitch);
            int rows = (int)Math.Ceiling(2f * half / pitch);
            int n = cols * rows;
            Ensure(n);
            Pose[] arr = toB ? b : a;
            // Slots are dealt round-robin into three strands, each with ceil(n/3) positions.
            int perStrand = (n + 3 - 1) / 3;
            float cyc = Mod(lt, CYC);
            float morph = Morph(cyc);
            float diag = (float)Math.Sqrt(aw * aw + half * half);
            for (int k = 0; k < n; k++)
            {
                int cx = k % cols, cy = k / cols;
                V3 home = new V3((cx - (cols - 1) * 0.5f) * pitch, (cy - (rows - 1) * 0.5f) * pitch, 0);
                // Normalised distance from the centre: 0 at the middle, about 1 at the corners.
                float rad = home.Len / diag;
                int cell = FlakeCell(home);
                bool inFlake = cell == 1;
                // About 13% of background cells become twinkling sparks.
                bool spark = cell == 0 && Hash(k, 61) > 0.87f;
                float beat = Beat(t - home.Len * 0.6f);
                float bg = (home.X + aw) / (2 * aw);
                float wave = Sin(bg * 6.0 - t * 0.9 + home.Y * 1.7);
                float waveC = Cos(bg * 6.0 - t * 0.9 + home.Y * 1.7);
                // Raising to the fourth power turns the sine into brief flashes.
                float twinkle = spark ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.4 + Hash(k, 12) * 40f), 4) : 0f;
                int kind = Kind[k];

                Pose quilt = new Pose();
                quilt.P = home + new V3(0, 0.02f * wave, (inFlake ? 0.12f : 0f) + 0.08f * wave + 0.05f * beat);
                quilt.R = Q.Axis(new V3(0, 1, 0), -0.3f * waveC + (Facing(kind) ? 0.35f : 0f))
                    * Q.Axis(new V3(1, 0, 0), 0.1f * Sin(t * 0.5 + k));
                quilt.S = 0.105f / dens * (inFlake ? 1.04f + 0.08f * beat : 0.92f + 0.12f * twinkle);
                quilt.Glow = inFlake ? 0.45f + 0.5f * beat : 0.15f + 0.9f * twinkle;
                quilt.A = 0f;
                float tint = cell == 2 ? 2f : cell == 1 ? 1f : spark ? 4f : 3f;
                // Packs the band index as 2·index plus a 0.85 fraction; TintScale can later fade
                // the fraction while keeping the index.
                quilt.Tint = 2f * tint + 0.85f;

                int strand = k % 3;
                // Position along the loop, advancing 0.16 rad/s.
                float th = (float)((k / 3) / (float)perStrand * 2f * Math.PI + t * 0.16f);
                V3 lp = Loop(th, morph, t);
                // Tangent from a finite difference, then side and up vectors complete a frame
                // around the path.
                V3 tan = (Loop(th + 0.01f, morph, t) - lp).Norm;
                V3 side = V3.Cross(tan, new V3(0, 0, 1)).Norm;
                V3 up = V3.Cross(tan, side);
                // Two strands twist around the path half a turn apart, their offset shrinking from
                // 0.18 to 0.03 as morph completes; the third stays on the path.
                if (strand < 2)
                {
                    float ang = th * 6f + t * 0.8f + strand * 3.14159f;
                    lp += (side * Cos(ang) + up * Sin(ang)) * (0.18f - 0.15f * morph);
                }

                Pose ribbon = new Pose();
                ribbon.P = new V3(lp.X * 1.05f, lp.Y, lp.Z - 0.15f);
                if (Facing(kind))
                {
                    float tilt = Math.Max(-0.6f, Math.Min(0.6f, (float)Math.Atan2(tan.Y, Math.Abs(tan.X))));
                    ribbon.R = Q.Axis(new V3(0, 0, 1), tan.X < 0 ? -tilt : tilt)
                        * Q.Axis(new V3(0, 1, 0), tan.X < 0 ? MathF.PI : 0f)
                        * Q.Axis(new V3(1, 0, 0), 0.25f * Sin(th * 2f + t * 0.4));
                }
                else
                {
                    ribbon.R = Q.Axis(new V3(0, 0, 1), -0.2f * (float)Math.Atan2(tan.Y, tan.X) * (1f - morph))
                        * Q.Axis(new V3(0, 1, 0), 0.4f * Sin(th * 2f + t * 0.4))
                        * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5 + k));
                }
                ribbon.S = (strand < 2 ? 0.12f : 0.105f) * (1f - 0.28f * morph) / dens;
                ribbon.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 4f - t * 1.6 + strand), 4);
                ribbon.A = 0f;
                ribbon.Tint = 0f;

                float w;
                // The peel-off starts 2.5 s in and sweeps outward from the centre. The return
                // starts at 13.5 s, with a random delay of up to 1.3 s per slot.
                if (cyc < 2.5f) w = 0f;
                else if (cyc < 13.5f) w = Smooth((cyc - 2.5f - 1.4f * rad) / 1.6f);
                else w = 1f - Smooth((cyc - 13.5f - 1.3f * Hash(k, 13)) / 1.7f);

                // The sine lift peaks at w = 0.5, so cells arc toward the camera in transit.
                arr[k].P = V3.Lerp(quilt.P, ribbon.P, w) + new V3(0, 0, 0.6f * Sin(Math.PI * w));
                arr[k].R = Q.Slerp(quilt.R, ribbon.R, w);
                arr[k].S = quilt.S + (ribbon.S - quilt.S) * w;
                arr[k].Glow = quilt.Glow + (ribbon.Glow - quilt.Glow) * w;
                arr[k].Calm = 0.5f;
                arr[k].Tint = TintScale(quilt.Tint, 1f - w);
            }
            return n;
        }

        /// <summary>
        /// c = floor(w/2) recovers the band index; the fraction is scaled by k clamped to [0,1].
        /// For example, 2.85 with k = 0.5 gives 2.425, and anything below 2 returns 0.
        /// </summary>
        public static float TintScale(float w, float k)
        {
            float c = (float)Math.Floor(w / 2f);
            if (c <= 0f) return 0f;
            return c * 2f + (w - c * 2f) * Math.Max(0f, Math.Min(1f, k));
        }

        int Scene(int id, bool toB, float t, float lt)
        {
            Pose[] arr = toB ? b : a;
            // Only the quilt writes Tint, so stale values are cleared first; any id other than 0
            // or 1 falls through to the quilt.
            for (int k = 0; k < arr.Length; k++) arr[k].Tint = 0f;
            if (id == 0) return SceneLanes(toB, t);
            if (id == 1) return SceneWheel(toB, t);
            return SceneQuilt(toB, t, lt);
        }

        public int Evaluate(double time, out Pose[] outp, out float swoop)
        {
            int scene; float local, blend;
            Timeline(time, out scene, out local, out blend);
            float t = (float)time;
            int next = (scene + 1) % 3;
            // The next scene's clock runs 0 to TRANS during the crossfade and then continues from
            // TRANS here, so the reveal cycle has no jump.
            float lt = scene == 2 ? local + TRANS : 0f;
            float ltNext = next == 2 ? Math.Max(0f, local - (sceneLen - TRANS)) : 0f;
            int n = Scene(scene, false, t, lt);
            // Swoop exists only in scene 2 and fades out during its crossfade.
            swoop = scene == 2 ? SwoopAmount(lt) * (1f - blend) : 0f;
            if (blend <= 0f)
            {
                Finish(n, t);
                outp = a;
                return n;
            }
            int nNext = Scene(next, true, t, ltNext);
            // Slots beyond one scene's count borrow the other buffer's pose but scale from or to
            // 0, so extra characters grow in or shrink away.
            int m = Math.Max(n, nNext);
            Ensure(m);
            for (int k = 0; k < m; k++)
            {
                Pose p = k < n ? a[k] : b[k];
                Pose q = k < nNext ? b[k] : a[k];
                float s0 = k < n ? p.S : 0f;
                float s1 = k < nNext ? q.S : 0f;
                // The hash staggers slots: a hash of 0 finishes at blend 0.65, and a hash of 1
                // starts at blend 0.35.
                float w = Smooth((blend - 0.35f * Hash(k, 17)) / 0.65f);
                float arc = Sin(Math.PI * w);
                a[k].P = V3.Lerp(p.P, q.P, w) + new V3(0.1f * arc * Sin(k), 0.1f * arc * arc, 0.5f * arc);
                a[k].R = Q.Slerp(p.R, q.R, w);
                a[k].S = s0 + (s1 - s0) * w;
                a[k].Glow = p.Glow + (q.Glow - p.Glow) * w + 0.6f * arc * arc;
                a[k].Calm = p.Calm + (q.Calm - p.Calm) * w;
                float t0 = k < n ? p.Tint : 0f;
                float t1 = k < nNext ? q.Tint : 0f;
                // The source tint fades over the first half and the target tint rises over the
                // second half.
                a[k].Tint = w < 0.5f ? TintScale(t0, 1f - 2f * w) : TintScale(t1, 2f * w - 1f);
            }
            Finish(m, t);
            outp = a;
            return m;
        }

        /// <summary>
        /// A small three-axis wobble, plus occasional full turns. Time is split into epochs of 9 to
        /// 17 s per character. About 30% of epochs open with an eased 360° turn about Y lasting 3
        /// to 4.5 s, in a random direction.
        /// </summary>
        static Q Spin(int i, float t)
        {
            Q q = Q.Axis(new V3(0, 1, 0), 0.3f * Sin(t * (0.4 + 0.3 * Hash(i, 21)) + i))
                * Q.Axis(new V3(1, 0, 0), 0.1f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i))
                * Q.Axis(new V3(0, 0, 1), 0.06f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
            float period = 9f + 8f * Hash(i, 26);
            float u = t / period + Hash(i, 27) * 7f;
            int epoch = (int)Math.Floor(u);
            float f = u - epoch;
            int seed = epoch * 7919 + i * 31;
            float len = (3f + 1.5f * Hash(seed, 28)) / period;
            if (Hash(seed, 29) < 0.3f && f < len)
            {
                float e = 0.5f - 0.5f * Cos(Math.PI * f / len);
                q *= Q.Axis(new V3(0, 1, 0), e * MathF.Tau * (Hash(seed, 34) < 0.5f ? -1 : 1));
            }
            return q;
        }

        static float Howl(int i, float t)
        {
            // Active for 3.2 s of every 7 to 11 s period, with a 0.6 s rise and a 0.8 s fall.
            float period = 7f + 4f * Hash(i, 46);
            float u = Mod(t + Hash(i, 47) * period, period);
            if (u > 3.2f) return 0f;
            return Smooth(u / 0.6f) * Smooth((3.2f - u) / 0.8f);
        }

        /// <summary>
        /// Acts only on a, after any blending. Calm values are floored by kind and used to slerp
        /// the spin toward identity, so calmer kinds wobble less.
        /// </summary>
        void Finish(int n, float t)
        {
            for (int i = 0; i < n; i++)
            {
                int kind = Kind[i];
                Q spin = Spin(i, t);
                float calm = Math.Max(a[i].Calm, 0.3f);
                if (Facing(kind) || kind == 4) calm = Math.Max(calm, 0.65f);
                else if (kind == 7 || kind == 8) calm = Math.Max(calm, 0.6f);
                spin = Q.Slerp(spin, Q.Id, calm);
                a[i].R = a[i].R * spin;
                // Kind 6 keeps rolling about Z, and kind 9 keeps turning about Y.
                if (kind == 6)
                    a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), t * 0.25f * (Hash(i, 55) < 0.5f ? 1 : -1) + Hash(i, 56) * 6.28f);
                else if (kind == 9)
                    a[i].R = a[i].R * Q.Axis(new V3(0, 1, 0), t * 0.22f + Hash(i, 58) * 6.28f);

                // A per-kind animation value is set here: sines in [-1,1] at kind-specific rates,
                // Howl in [0,1] for kind 3, an amplitude-modulated sine for kind 4, and 0 for the
                // other kinds.
                if (kind == 0) a[i].A = Sin(t * 0.8 + Hash(i, 60) * 6.28);
                else if (kind == 1) a[i].A = Sin(t * 1.7 + Hash(i, 61) * 6.28);
                else if (kind == 2) a[i].A = Sin(t * 1.0 + Hash(i, 62) * 6.28);
                else if (kind == 3) a[i].A = Howl(i, t);
                else if (kind == 4) a[i].A = Sin(t * 3.4 + Hash(i, 64) * 6.28) * (0.65f + 0.35f * Sin(t * 0.3 + i));
                else if (kind == 5) a[i].A = Sin(t * 2.0 + Hash(i, 65) * 6.28);
                else if (kind == 8) a[i].A = Sin(t * 0.8 + Hash(i, 66) * 6.28);
                else a[i].A = 0f;
            }
        }

        public float KindSize(int k) { return KSIZE[k]; }
    }
}
