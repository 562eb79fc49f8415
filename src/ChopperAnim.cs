/*
 * Computes one 4x4 animation matrix per entry of ChopperParts.Rules from three drive angles.
 * Static tables, built once, give each rule a driver that holds still, spins about a pivot at a
 * fixed ratio of its angle, lifts on a periodic trip curve, or rides another part. BuildMatrices
 * evaluates parts in dependency order into the caller's ChopperAnimState buffers, so a rider reads
 * its target's finished matrix. BuildMatricesFacing then wraps each result in a facing matrix, and
 * the Arm* members expose the arm's trip timing from the same table.
 */
using System;
using System.Collections.Generic;

namespace ImmersiveWoodworking;

public static class ChopperAnim
{
    private const float TAU = (float)(Math.PI * 2);
    private const float D2R = (float)(Math.PI / 180);

    public const float ReducerRevs = 48f;

    /// <summary>
    /// Static initializers run in textual order, and this order is required: ResolveArm and
    /// BuildDeps look ids up through IndexById and read Drivers, so moving those two fields below
    /// ArmDriverRef or PartDeps would hit a null table during type initialization.
    /// </summary>
    static readonly ChopperDriver[] Drivers = BuildDrivers();
    static readonly Dictionary<string, int> IndexById = BuildIndex();
    static readonly ChopperDriver ArmDriverRef = ResolveArm();
    /// <summary>
    /// Used by any part that has no pivot of its own and none from the caller. It is returned by
    /// reference, so no caller may write into it.
    /// </summary>
    static readonly float[] DefaultPivot = { 0.5f, 1f, 0.5f };
    static readonly int[][] PartDeps = BuildDeps();

    /// <summary>
    /// Matrices are 16 floats in column-major order, with the translation in elements 12 to 14;
    /// every helper below assumes this layout.
    /// </summary>
    static void SetIdentity(float[] m)
    {
        m[0] = 1; m[1] = 0; m[2] = 0; m[3] = 0;
        m[4] = 0; m[5] = 1; m[6] = 0; m[7] = 0;
        m[8] = 0; m[9] = 0; m[10] = 1; m[11] = 0;
        m[12] = 0; m[13] = 0; m[14] = 0; m[15] = 1;
    }

    /// <summary>
    /// Post-multiplies m by a translation (m = m·T), so the offset is taken in m's current local
    /// frame: x, y and z times the first three columns are added to the fourth.
    /// </summary>
    static void Translate(float[] m, float x, float y, float z)
    {
        m[12] += m[0] * x + m[4] * y + m[8] * z;
        m[13] += m[1] * x + m[5] * y + m[9] * z;
        m[14] += m[2] * x + m[6] * y + m[10] * z;
        m[15] += m[3] * x + m[7] * y + m[11] * z;
    }

    /// <summary>
    /// Post-multiplies m by the rotation for Euler angles in radians (m = m·R) and rewrites only
    /// the first three columns, because R has no translation. Callers here pass at most one nonzero
    /// angle, so the axis order built into R makes no difference to them.
    /// </summary>
    static void Rot(float[] m, float rx, float ry, float rz)
    {
        // With all angles zero, m is left as it is and the trig is skipped, as for a trip part at
        // rest.
        if (rx == 0 && ry == 0 && rz == 0) return;
        float sx = (float)Math.Sin(rx), cx = (float)Math.Cos(rx);
        float sy = (float)Math.Sin(ry), cy = (float)Math.Cos(ry);
        float sz = (float)Math.Sin(rz), cz = (float)Math.Cos(rz);
        float sxsy = sx * sy;
        float ncxsy = -cx * sy;
        float r00 = cy * cz;
        float r01 = sxsy * cz + cx * sz;
        float r02 = ncxsy * cz + sx * sz;
        float r10 = -cy * sz;
        float r11 = cx * cz - sxsy * sz;
        float r12 = sx * cz - ncxsy * sz;
        float r20 = sy;
        float r21 = -sx * cy;
        float r22 = cx * cy;
        float m0 = m[0], m1 = m[1], m2 = m[2], m3 = m[3];
        float m4 = m[4], m5 = m[5], m6 = m[6], m7 = m[7];
        float m8 = m[8], m9 = m[9], m10 = m[10], m11 = m[11];
        m[0] = r00 * m0 + r01 * m4 + r02 * m8;
        m[1] = r00 * m1 + r01 * m5 + r02 * m9;
        m[2] = r00 * m2 + r01 * m6 + r02 * m10;
        m[3] = r00 * m3 + r01 * m7 + r02 * m11;
        m[4] = r10 * m0 + r11 * m4 + r12 * m8;
        m[5] = r10 * m1 + r11 * m5 + r12 * m9;
        m[6] = r10 * m2 + r11 * m6 + r12 * m10;
        m[7] = r10 * m3 + r11 * m7 + r12 * m11;
        m[8] = r20 * m0 + r21 * m4 + r22 * m8;
        m[9] = r20 * m1 + r21 * m5 + r22 * m9;
        m[10] = r20 * m2 + r21 * m6 + r22 * m10;
        m[11] = r20 * m3 + r21 * m7 + r22 * m11;
    }

    /// <summary>
    /// Computes a = a·b in place. All of a is cached first because every output column reads every
    /// old column.
    /// </summary>
    static void Mul(float[] a, float[] b)
    {
        float a0 = a[0], a1 = a[1], a2 = a[2], a3 = a[3];
        float a4 = a[4], a5 = a[5], a6 = a[6], a7 = a[7];
        float a8 = a[8], a9 = a[9], a10 = a[10], a11 = a[11];
        float a12 = a[12], a13 = a[13], a14 = a[14], a15 = a[15];
        for (int c = 0; c < 4; c++)
        {
            int cb = c * 4;
            float b0 = b[cb], b1 = b[cb + 1], b2 = b[cb + 2], b3 = b[cb + 3];
            a[cb] = b0 * a0 + b1 * a4 + b2 * a8 + b3 * a12;
            a[cb + 1] = b0 * a1 + b1 * a5 + b2 * a9 + b3 * a13;
            a[cb + 2] = b0 * a2 + b1 * a6 + b2 * a10 + b3 * a14;
            a[cb + 3] = b0 * a3 + b1 * a7 + b2 * a11 + b3 * a15;
        }
    }

    /// <summary>
    /// Computes a = b·a in place. Each output column reads only its own old column, so caching one
    /// column per pass is enough.
    /// </summary>
    static void MulLeft(float[] a, float[] b)
    {
        for (int c = 0; c < 4; c++)
        {
            int cb = c * 4;
            float a0 = a[cb], a1 = a[cb + 1], a2 = a[cb + 2], a3 = a[cb + 3];
            a[cb] = a0 * b[0] + a1 * b[4] + a2 * b[8] + a3 * b[12];
            a[cb + 1] = a0 * b[1] + a1 * b[5] + a2 * b[9] + a3 * b[13];
            a[cb + 2] = a0 * b[2] + a1 * b[6] + a2 * b[10] + a3 * b[14];
            a[cb + 3] = a0 * b[3] + a1 * b[7] + a2 * b[11] + a3 * b[15];
        }
    }

    static void AxisVec(char a, out float x, out float y, out float z)
    {
        x = a == 'x' ? 1f : 0f;
        y = a == 'y' ? 1f : 0f;
        z = a != 'x' && a != 'y' ? 1f : 0f;
    }

    /// <summary>
    /// Trip curve over the fractional part of cyc. From 0 to ef it rises from 0 to 1 (Rise 0 is
    /// linear, 2 is ease-out u(2−u), any other value is smoothstep); from ef to ef+hf it falls as
    /// 1−u²; for the rest of the cycle it stays at 0. For the arm (0.82 rise, 0.02 drop, linear),
    /// phase 0.41 gives 0.5, 0.83 gives 0.75 and 0.9 gives 0.
    /// </summary>
    static float TripLift(float cyc, float rf, float df, int rise)
    {
        float ef = Clamp01(rf);
        // The drop is clamped so rise plus drop never exceeds one cycle; a rise of 0.9 with a drop
        // of 0.3 becomes a drop of 0.1.
        float hf = Clamp(df, 0f, 1f - ef);
        float ph = cyc - (float)Math.Floor(cyc);
        if (ph <= ef)
        {
            // A zero-length rise counts as fully raised, so a phase of exactly 0 returns 1 instead
            // of dividing by zero.
            float u = ef <= 0 ? 1f : ph / ef;
            return rise == 2 ? u * (2f - u) : (rise == 0 ? u : u * u * (3f - 2f * u));
        }
        if (ph <= ef + hf)
        {
            float u = hf <= 0 ? 1f : (ph - ef) / hf;
            return 1f - u * u;
        }
        return 0f;
    }

    static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);

    static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);

    /// <summary>
    /// If no rule is named "arm", the Arm* members read a default-constructed driver instead of
    /// throwing.
    /// </summary>
    static ChopperDriver ResolveArm()
    {
        int i = Idx("arm");
        return i >= 0 ? Drivers[i] : new ChopperDriver();
    }

    public static float ArmRiseFrac => ArmDriverRef.RiseFrac;
    public static float ArmDropFrac => ArmDriverRef.DropFrac;

    /// <summary>
    /// Uses the same cycle formula as the Trip case in AnimMat and returns its fractional part in
    /// [0, 1). The arm driver has no Src, so this matches the drawn arm only when given thetaFwd;
    /// with the arm's phase of 1, theta 0 maps to 0, the start of the rise.
    /// </summary>
    public static float ArmCyclePhase(float theta)
    {
        float cyc = ArmDriverRef.Cycles * (theta / TAU) + ArmDriverRef.Phase;
        return cyc - (float)Math.Floor(cyc);
    }

    public static float ArmLift(float theta) =>
        TripLift(ArmDriverRef.Cycles * (theta / TAU) + ArmDriverRef.Phase,
                 ArmDriverRef.RiseFrac, ArmDriverRef.DropFrac, ArmDriverRef.Rise);

    /// <summary>
    /// Maps each rule Id to its position in ChopperParts.Rules; if an Id repeated, the later index
    /// would win.
    /// </summary>
    static Dictionary<string, int> BuildIndex()
    {
        var map = new Dictionary<string, int>();
        for (int i = 0; i < ChopperParts.Rules.Length; i++) map[ChopperParts.Rules[i].Id] = i;
        return map;
    }

    static int Idx(string id) => id != null && IndexById.TryGetValue(id, out int i) ? i : -1;

    static float[] V(float x, float y, float z) => new[] { x, y, z };

    /// <summary>
    /// Each driver is stored at its rule's index, so Drivers, Rules, PartDeps and st.Mats all share
    /// one indexing. Any Id without a case here stays static.
    /// </summary>
    static ChopperDriver[] BuildDrivers()
    {
        var rules = ChopperParts.Rules;
        var d = new ChopperDriver[rules.Length];
        for (int i = 0; i < rules.Length; i++)
        {
            // A Rotate angle is Ratio·theta + Phase radians. gearActive at 1/48 turns once per 48
            // turns of thetaFwd, and gearPassive turns at the same rate the other way. clutch2
            // turns a quarter as fast as clutch1 and in reverse.
            d[i] = rules[i].Id switch
            {
                "rotorDefault" => new ChopperDriver { Type = ChopperDriverType.Rotate, Src = "disc", Axis = 'x', Ratio = -1.0f, Phase = 0f, Pivot = V(-0.67f, 3.5f, -0.5f) },
                "rotorDefault2" => new ChopperDriver { Type = ChopperDriverType.Rotate, Src = "disc", Axis = 'x', Ratio = 1.0f, Phase = 0f },
                "mainRotorTwoway" => new ChopperDriver { Type = ChopperDriverType.Rotate, Src = "signed", Axis = 'x', Ratio = -1.0f, Phase = 0f },
                "rotorDefault3" => new ChopperDriver { Type = ChopperDriverType.Rotate, Src = "disc", Axis = 'z', Ratio = -1.0f, Phase = 0f },
                "rotorStatic" => new ChopperDriver { Type = ChopperDriverType.Static },
                "clutch1" => new ChopperDriver { Type = ChopperDriverType.Rotate, Axis = 'z', Ratio = 0.25f, Phase = 0f },
                "clutch2" => new ChopperDriver { Type = ChopperDriverType.Rotate, Axis = 'z', Ratio = -0.0625f, Phase = 0f },
                "gearActive" => new ChopperDriver { Type = ChopperDriverType.Rotate, Axis = 'z', Ratio = 0.020833334f, Phase = 0f, Pivot = V(0.041f, 3.5f, 0.437f) },
                "gearPassive" => new ChopperDriver { Type = ChopperDriverType.Rotate, Axis = 'z', Ratio = -0.020833334f, Phase = 0f, Pivot = V(0.959f, 3.5f, 0.562f) },
                "levelerL" => new ChopperDriver { Type = ChopperDriverType.Trip, Mode = "rotate", Axis = 'z', AmpDeg = -15f, Cycles = 0.020833334f, Phase = 0.6f, RiseFrac = 0.35f, DropFrac = 0.12f, Rise = 1, Pivot = V(0.922f, 3.165f, 0.5f) },
                "levelerR" => new ChopperDriver { Type = ChopperDriverType.Trip, Mode = "rotate", Axis = 'z', AmpDeg = 15f, Cycles = 0.020833334f, Phase = 0.6f, RiseFrac = 0.35f, DropFrac = 0.12f, Rise = 1, Pivot = V(0.078f, 3.165f, 0.5f) },
                "arm" => new ChopperDriver { Type = ChopperDriverType.Trip, Mode = "translate", Axis = 'y', Amp = 1.38f, Cycles = 0.020833334f, Phase = 1f, RiseFrac = 0.82f, DropFrac = 0.02f, Rise = 0 },
                "head" => new ChopperDriver { Type = ChopperDriverType.Ride, Ride = "arm" },
                _ => new ChopperDriver { Type = ChopperDriverType.Static } // frame, log
            };
        }
        return d;
    }

    /// <summary>
    /// Pivots are chosen in this order: the driver's own Pivot, then pivots[i] when the caller
    /// supplies one, then DefaultPivot. Parts with a fixed Pivot, such as the gears and levelers,
    /// therefore ignore caller pivots.
    /// </summary>
    static float[] PivotOf(int i, float[][] pivots)
    {
        var dv = Drivers[i];
        if (dv.Pivot != null) return dv.Pivot;
        if (pivots != null && i >= 0 && i < pivots.Length && pivots[i] != null) return pivots[i];
        return DefaultPivot;
    }

    static int[][] BuildDeps()
    {
        var deps = new int[Drivers.Length][];
        for (int i = 0; i < Drivers.Length; i++) deps[i] = ComputeDeps(i);
        return deps;
    }

    static int[] DepsOf(int i) => PartDeps[i];

    /// <summary>
    /// Only a Ride driver whose target Id exists gets a dependency. Every other part, including a
    /// rider of an unknown Id, has none and is built in the first pass.
    /// </summary>
    static int[] ComputeDeps(int i)
    {
        var dv = Drivers[i];
        var list = new List<int>();
        if (dv.Type == ChopperDriverType.Ride && !string.IsNullOrEmpty(dv.Ride))
        {
            int j = Idx(dv.Ride);
            if (j >= 0)
            {
                list.Add(j);
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// "signed" and "disc" select those inputs; a null or any other Src falls back to thetaFwd, as
    /// for the clutches, gears, levelers and arm.
    /// </summary>
    static float Theta(ChopperDriver dv, float thetaFwd, float thetaSigned, float thetaDisc) =>
        dv.Src == "signed" ? thetaSigned
            : (dv.Src == "disc" ? thetaDisc : thetaFwd);

    // one part, native pivot space; a Ride part copies the part it follows verbatim (dependency resolved upstream)
    static void EvalPart(int i, float thetaFwd, float thetaSigned, float thetaDisc,
        ChopperAnimState st, float[][] pivots)
    {
        var dv = Drivers[i];
        if (dv.Type == ChopperDriverType.Ride)
        {
            int p = Idx(dv.Ride);
            if (p >= 0 && st.Built[p]) Array.Copy(st.Mats[p], st.Mats[i], 16);
            else SetIdentity(st.Mats[i]);
            return;
        }
        AnimMat(i, dv, thetaFwd, thetaSigned, thetaDisc, st, pivots);
    }

    // reuses st buffers, zero allocation. dependency-sorted: a rider copies the matrix of the part it
    // follows, so it cannot be built before its target. passes repeat until every dependency is met;
    // the bounded iteration guards against a cycle.
    public static float[][] BuildMatrices(ChopperAnimState st, float[][] pivots,
        float thetaFwd, float thetaSigned, float thetaDisc)
    {
        // st.Done, st.Built and st.Mats need one entry per rule, and each Mats entry needs 16
        // floats. The returned array is st.Mats itself and is overwritten by the next call. With
        // the current rules, head (index 7) rides arm (index 8): the first pass builds everything
        // except head, and the second pass builds head.
        int n = Drivers.Length;
        bool[] done = st.Done;
        bool[] built = st.Built;
        Array.Clear(done, 0, n);
        Array.Clear(built, 0, n);
        int remaining = n;
        int guard = 0; // fixpoint passes; bounded by n+1
        while (remaining > 0 && guard++ <= n)
        {
            bool progress = false;
            for (int i = 0; i < n; i++)
            {
                if (done[i]) continue;
                bool ready = true;
                int[] da = DepsOf(i);
                for (int j = 0; j < da.Length; j++)
                {
                    if (!done[da[j]]) { ready = false; break; }
                }
                if (!ready) continue;
                EvalPart(i, thetaFwd, thetaSigned, thetaDisc, st, pivots);
                done[i] = true;
                built[i] = true;
                remaining--;
                progress = true;
            }
            if (!progress) break; // only reachable with a cycle; leftovers drawn in place
        }
        // fallback: any part still unbuilt (cycle) builds standalone in place rather than vanish;
        // a Ride copies its target's matrix when that part built, identity otherwise
        for (int i = 0; i < n; i++)
        {
            if (!done[i])
            {
                EvalPart(i, thetaFwd, thetaSigned, thetaDisc, st, pivots);
                built[i] = true;
            }
        }
        return st.Mats;
    }

    // each part's matrix is wrapped with `facing` on the left and `facingInv` on the right. the caller
    // passes facing/facingInv so this stays allocation-free.
    public static float[][] BuildMatricesFacing(ChopperAnimState st, float[][] nativePivots,
        float thetaFwd, float thetaSigned, float thetaDisc, float[] facing, float[] facingInv)
    {
        // Each matrix becomes facing·M·facingInv, so the native-space animation is applied in the
        // rotated frame. If either matrix is null, the native matrices are returned unchanged.
        float[][] mats = BuildMatrices(st, nativePivots, thetaFwd, thetaSigned, thetaDisc);
        if (facing == null || facingInv == null) return mats;
        for (int k = 0; k < mats.Length; k++)
        {
            float[] m = mats[k];
            if (m == null) continue;
            // Both products write into the shared st.Mats entries, so the native matrices are not
            // kept.
            MulLeft(m, facing);
            Mul(m, facingInv);
        }
        return mats;
    }

    // one part's pivot-space animation matrix, written into st.Mats[i]. ChopperRenderer composes with
    // modelMat per draw
    static void AnimMat(int i, ChopperDriver dv, float thetaFwd, float thetaSigned, float thetaDisc,
        ChopperAnimState st, float[][] pivots)
    {
        // m starts as identity, so a Static part ends as identity and nothing from the previous
        // frame survives.
        float th = Theta(dv, thetaFwd, thetaSigned, thetaDisc);
        float[] m = st.Mats[i];
        SetIdentity(m);
        switch (dv.Type)
        {
            case ChopperDriverType.Static:
                break;
            case ChopperDriverType.Rotate:
                {
                    float[] p = PivotOf(i, pivots);
                    float a = dv.Ratio * th + dv.Phase;
                    // The product T(p)·R·T(−p) rotates about pivot p in block space rather than
                    // about the origin.
                    Translate(m, p[0], p[1], p[2]);
                    Rot(m, dv.Axis == 'x' ? a : 0f, dv.Axis == 'y' ? a : 0f, dv.Axis == 'z' ? a : 0f);
                    Translate(m, -p[0], -p[1], -p[2]);
                    break;
                }
            case ChopperDriverType.Trip:
                {
                    // For example, a leveler with Phase 0.6 sits at phase 0.6 when theta is 0.
                    // That is past its rise (to 0.35) and its drop (to 0.47), so its lift stays 0
                    // until the cycle wraps.
                    float cyc = dv.Cycles * (th / TAU) + dv.Phase;
                    float lift = TripLift(cyc, dv.RiseFrac, dv.DropFrac, dv.Rise);
                    if (dv.Mode == "rotate")
                    {
                        float[] p = PivotOf(i, pivots);
                        // At full lift, levelerL turns −15° and levelerR +15° about their own
                        // pivots.
                        float a = dv.AmpDeg * D2R * lift;
                        Translate(m, p[0], p[1], p[2]);
                        Rot(m, dv.Axis == 'x' ? a : 0f, dv.Axis == 'y' ? a : 0f, dv.Axis == 'z' ? a : 0f);
                        Translate(m, -p[0], -p[1], -p[2]);
                    }
                    else
                    {
                        AxisVec(dv.Axis, out float ax, out float ay, out float az);
                        float d = dv.Amp * lift;
                        Translate(m, ax * d, ay * d, az * d);
                    }
                    break;
                }
            // Ride never reaches here: EvalPart copies the rider's target build
        }
    }
}
