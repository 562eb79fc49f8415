// SawmillAnim.cs — the per-frame animation core.
//
// Each part draws with a 4x4 model matrix, applied to vertices as  v' = M * v.
// Matrices are stored column-major in a float[16].

using System;
using System.Collections.Generic;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Keeps no per-frame state of its own: the static tables are built once from
    /// SawmillParts.Rules, and each frame's matrices, flags and scratch buffers live in the
    /// caller's SawmillAnimState.
    /// </summary>
    public static class SawmillAnim
    {
        private const float TAU = (float)(Math.PI * 2.0);
        private const float D2R = (float)(Math.PI / 180.0);

        /// <summary>
        /// Overwrites all 16 entries, so whatever an earlier frame left in a reused matrix is gone.
        /// </summary>
        private static void SetIdentity(float[] m)
        {
            m[0] = 1f; m[1] = 0f; m[2] = 0f; m[3] = 0f;
            m[4] = 0f; m[5] = 1f; m[6] = 0f; m[7] = 0f;
            m[8] = 0f; m[9] = 0f; m[10] = 1f; m[11] = 0f;
            m[12] = 0f; m[13] = 0f; m[14] = 0f; m[15] = 1f;
        }

        /// <summary>
        /// Post-multiplies M by a translation (M = M·T), so the shift acts in the part's local
        /// frame before M. On an identity matrix, Translate(m, 1, 2, 3) just sets m[12..14] to 1,
        /// 2, 3.
        /// </summary>
        private static void Translate(float[] m, float x, float y, float z)
        {
            m[12] += m[0] * x + m[4] * y + m[8] * z;
            m[13] += m[1] * x + m[5] * y + m[9] * z;
            m[14] += m[2] * x + m[6] * y + m[10] * z;
            m[15] += m[3] * x + m[7] * y + m[11] * z;
        }

        /// <summary>
        /// Equivalent to M·diag(x, y, z, 1): the scale acts in local space before M, and the
        /// translation column m[12..15] is left unchanged.
        /// </summary>
        private static void Scale(float[] m, float x, float y, float z)
        {
            // scales columns 0..2 by (x,y,z)
            for (int i = 0; i < 4; i++) { m[i] *= x; m[4 + i] *= y; m[8 + i] *= z; }
        }

        // rotation in radians about x, y and z
        private static void Rot(float[] m, float rx, float ry, float rz)
        {
            // With every angle zero, R is the identity, so returning early gives the same result
            // without the trig calls.
            if (rx == 0f && ry == 0f && rz == 0f) return;
            float sx = (float)Math.Sin(rx), cx = (float)Math.Cos(rx);
            float sy = (float)Math.Sin(ry), cy = (float)Math.Cos(ry);
            float sz = (float)Math.Sin(rz), cz = (float)Math.Cos(rz);
            // rXY holds column X, row Y of R. With only rx non-zero, column 1 is (0, cos, sin), a
            // right-handed turn about x; the y-only and z-only cases reduce likewise. The callers
            // here pass at most one non-zero angle.
            float r00 = cy * cz, r01 = sx * sy * cz + cx * sz, r02 = -cx * sy * cz + sx * sz;
            float r10 = -cy * sz, r11 = cx * cz - sx * sy * sz, r12 = sx * cz + cx * sy * sz;
            float r20 = sy, r21 = -sx * cy, r22 = cx * cy;
            // The first three columns are cached because they are overwritten in place. The result
            // is M·R, and m[12..15] is not touched, so the rotation turns about the local origin.
            float m00 = m[0], m01 = m[1], m02 = m[2], m03 = m[3];
            float m04 = m[4], m05 = m[5], m06 = m[6], m07 = m[7];
            float m08 = m[8], m09 = m[9], m10 = m[10], m11 = m[11];
            m[0] = r00 * m00 + r01 * m04 + r02 * m08;
            m[1] = r00 * m01 + r01 * m05 + r02 * m09;
            m[2] = r00 * m02 + r01 * m06 + r02 * m10;
            m[3] = r00 * m03 + r01 * m07 + r02 * m11;
            m[4] = r10 * m00 + r11 * m04 + r12 * m08;
            m[5] = r10 * m01 + r11 * m05 + r12 * m09;
            m[6] = r10 * m02 + r11 * m06 + r12 * m10;
            m[7] = r10 * m03 + r11 * m07 + r12 * m11;
            m[8] = r20 * m00 + r21 * m04 + r22 * m08;
            m[9] = r20 * m01 + r21 * m05 + r22 * m09;
            m[10] = r20 * m02 + r21 * m06 + r22 * m10;
            m[11] = r20 * m03 + r21 * m07 + r22 * m11;
        }

        // M = A*B
        private static void Mul(float[] a, float[] b)
        {
            // All of A is cached before any write. Column j of the result is A times column j of
            // B, which gives A·B in place in a.
            float a00 = a[0], a01 = a[1], a02 = a[2], a03 = a[3];
            float a10 = a[4], a11 = a[5], a12 = a[6], a13 = a[7];
            float a20 = a[8], a21 = a[9], a22 = a[10], a23 = a[11];
            float a30 = a[12], a31 = a[13], a32 = a[14], a33 = a[15];
            for (int j = 0; j < 4; j++)
            {
                int o = j * 4;
                float b0 = b[o], b1 = b[o + 1], b2 = b[o + 2], b3 = b[o + 3];
                a[o] = b0 * a00 + b1 * a10 + b2 * a20 + b3 * a30;
                a[o + 1] = b0 * a01 + b1 * a11 + b2 * a21 + b3 * a31;
                a[o + 2] = b0 * a02 + b1 * a12 + b2 * a22 + b3 * a32;
                a[o + 3] = b0 * a03 + b1 * a13 + b2 * a23 + b3 * a33;
            }
        }

        // M = B * A  (A applied first) — used to prepend the facing twist.
        private static void MulLeft(float[] a, float[] b)
        {
            // Column j of B·A depends only on column j of A, so caching that one column is enough.
            // This works only when b is a separate array from a, because b is read in full for
            // every column.
            for (int j = 0; j < 4; j++)
            {
                int o = j * 4;
                float a0 = a[o], a1 = a[o + 1], a2 = a[o + 2], a3 = a[o + 3];
                a[o] = a0 * b[0] + a1 * b[4] + a2 * b[8] + a3 * b[12];
                a[o + 1] = a0 * b[1] + a1 * b[5] + a2 * b[9] + a3 * b[13];
                a[o + 2] = a0 * b[2] + a1 * b[6] + a2 * b[10] + a3 * b[14];
                a[o + 3] = a0 * b[3] + a1 * b[7] + a2 * b[11] + a3 * b[15];
            }
        }

        /// <summary>
        /// Transforms a point with w = 1 and drops the w row. For example, a pure translation of
        /// (1, 2, 3) maps the origin to (1, 2, 3).
        /// </summary>
        private static void Vec(float[] m, float x, float y, float z, out float ox, out float oy, out float oz)
        {
            ox = m[0] * x + m[4] * y + m[8] * z + m[12];
            oy = m[1] * x + m[5] * y + m[9] * z + m[13];
            oz = m[2] * x + m[6] * y + m[10] * z + m[14];
        }

        /// <summary>
        /// 'x' and 'y' give the matching unit axis; 'z' and any other character give (0, 0, 1).
        /// </summary>
        private static void AxisVec(char a, out float x, out float y, out float z)
        {
            x = a == 'x' ? 1f : 0f;
            y = a == 'y' ? 1f : 0f;
            z = (a != 'x' && a != 'y') ? 1f : 0f;
        }

        private static float SmoothWindow(float ph, float rs, float re)
        {
            // An empty or inverted window becomes a hard switch at rs. For example, RiseStart ==
            // RiseEnd jumps straight from 0 to 1.
            if (re <= rs) return ph >= rs ? 1f : 0f;
            if (ph <= rs) return 0f; if (ph >= re) return 1f;  // keeps plateaus exact
            // Smoothstep 3q² − 2q³ has zero slope at both ends, so motion eases in and out. With
            // rs = 0, re = 0.5 and ph = 0.25: q = 0.5, giving 0.5.
            float q = (ph - rs) / (re - rs);
            return q * q * (3f - 2f * q);
        }

        // whole cycles count as completed steps; within a cycle the step eases
        // in over the window [rs, re] of its fraction.
        private static float CyclicStep(float cyc, float rs, float re)
        {
            // Example: cyc = 2.3 with window [0, 0.5] gives floor 2, fraction 0.3, q = 0.6, so 2 +
            // 0.648 = 2.648. Negative cycles floor downward (−0.3 → −1 + window(0.7)). With rs ≥ 0
            // and re ≤ 1, the result is continuous across integer boundaries.
            float wrap = (float)Math.Floor(cyc);
            return wrap + SmoothWindow(cyc - wrap, rs, re);
        }

        // 3x3 (row-major) rotation taking unit d0 onto unit dn along the shortest arc.
        // The antiparallel case (d0 == -dn) falls back to a 180 deg spin
        // about a stable perpendicular axis.
        private static void AlignRot3(float d0x, float d0y, float d0z,
                                      float dx, float dy, float dz, float[] R)
        {
            // c = d0 × dn and d = d0·dn. These supply the sine and cosine terms of the
            // shortest-arc rotation.
            float cx = d0y * dz - d0z * dy;
            float cy = d0z * dx - d0x * dz;
            float cz = d0x * dy - d0y * dx;
            float d = d0x * dx + d0y * dy + d0z * dz;
            // Near d = −1 the 1/(1+d) term below blows up and c has no usable direction, so this
            // branch builds the 180° turn instead. The threshold caps iw at about 1e6.
            if (d < -0.999999f)
            {
                // The helper is the x axis unless d0 lies close to x, in which case it is the y
                // axis. Their cross product p is then perpendicular to d0 and not near zero.
                float hx = Math.Abs(d0x) < 0.9f ? 1f : 0f;
                float hy = Math.Abs(d0x) < 0.9f ? 0f : 1f;
                float hz = 0f;
                float px = d0y * hz - d0z * hy, py = d0z * hx - d0x * hz, pz = d0x * hy - d0y * hx;
                float pn = (float)Math.Sqrt(px * px + py * py + pz * pz);
                if (pn == 0f) pn = 1f; px /= pn; py /= pn; pz /= pn;
                R[0] = 2f * px * px - 1f; R[1] = 2f * px * py; R[2] = 2f * px * pz;
                R[3] = 2f * py * px; R[4] = 2f * py * py - 1f; R[5] = 2f * py * pz;
                R[6] = 2f * pz * px; R[7] = 2f * pz * py; R[8] = 2f * pz * pz - 1f;
                return;
            }
            // R = I + [c]× + [c]×²/(1+d), written out row-major. Example: d0 = (0, 1, 0) and dn =
            // (1, 0, 0) give c = (0, 0, −1), d = 0, and rows (0, 1, 0), (−1, 0, 0), (0, 0, 1),
            // which map d0 to (1, 0, 0).
            float iw = 1f / (1f + d);
            R[0] = 1f - (cy * cy + cz * cz) * iw; R[1] = -cz + cx * cy * iw; R[2] = cy + cx * cz * iw;
            R[3] = cz + cx * cy * iw; R[4] = 1f - (cx * cx + cz * cz) * iw; R[5] = -cx + cy * cz * iw;
            R[6] = -cy + cx * cz * iw; R[7] = cx + cy * cz * iw; R[8] = 1f - (cx * cx + cy * cy) * iw;
        }

        // rotation-only fill of a full column-major 4x4 from a row-major 3x3
        private static void Rot3to4(float[] R, float[] m)
        {
            // Transposes the row-major 3×3 into column-major order (m[1] takes R[3], row 1 of
            // column 0). Translation is zeroed and all 16 slots are written, so no scratch data
            // survives.
            m[0] = R[0]; m[1] = R[3]; m[2] = R[6]; m[3] = 0f;
            m[4] = R[1]; m[5] = R[4]; m[6] = R[7]; m[7] = 0f;
            m[8] = R[2]; m[9] = R[5]; m[10] = R[8]; m[11] = 0f;
            m[12] = 0f; m[13] = 0f; m[14] = 0f; m[15] = 1f;
        }

        private static float DriveVar(SawmillDriver dv, float theta, float thetaFwd, float thetaDisc, float prog)
        {
            // "prog" turns progress into an angle by multiplying by 2π. Any other value, including
            // "theta" and null, falls to the default and uses theta.
            switch (dv.Src)
            {
                case "prog": return prog * TAU;
                case "fwd": return thetaFwd;
                case "disc": return thetaDisc;
                default: return theta;
            }
        }

        // ------------------------------------------------------------------
        private static readonly SawmillDriver[] Drivers = BuildDrivers();
        /// <summary>
        /// Static fields initialise in declaration order. PartDeps calls Idx and reads Drivers, so
        /// it must stay declared below both. Every per-part array here is indexed in parallel with
        /// SawmillParts.Rules.
        /// </summary>
        private static readonly Dictionary<string, int> IndexById = BuildIndex();
        /// <summary>
        /// Pivot used when neither the driver nor the caller supplies one.
        /// </summary>
        private static readonly float[] DefaultPivot = new float[] { 0.5f, 1f, 0.5f };
        private static readonly int[][] PartDeps = BuildDeps();
        /// <summary>
        /// Wheel centre used by a rim-riding rod whose RimPart id is not found.
        /// </summary>
        private static readonly float[] RimCentreFallback = new float[] { 0.5f, 0.5f, 0.5f };

        private static Dictionary<string, int> BuildIndex()
        {
            // Ordinal keys, so lookups are case-sensitive. If an id appeared twice, the later
            // index would overwrite the earlier one.
            var m = new Dictionary<string, int>(StringComparer.Ordinal);
            var r = SawmillParts.Rules;
            for (int i = 0; i < r.Length; i++) m[r[i].Id] = i;
            return m;
        }

        private static int Idx(string id)
        {
            // Returns −1 for a null or unknown id. Every caller treats −1 as having no source
            // part.
            return (id != null && IndexById.TryGetValue(id, out int i)) ? i : -1;
        }

        private static float[] V(float x, float y, float z) { return new float[] { x, y, z }; }

        private static SawmillDriver[] BuildDrivers()
        {
            // Drivers[i] describes the part that matched Rules[i].
            var r = SawmillParts.Rules;
            var d = new SawmillDriver[r.Length];
            for (int i = 0; i < r.Length; i++)
                d[i] = DriverOf(r[i].Id);
            return d;
        }

        // Motion recipe per part, keyed by rule id.  A Ride part copies the
        // matrix of the part it rides (the saw rides the sash, the log rides
        // the carriage); anything without a recipe stays Static.
        private static SawmillDriver DriverOf(string id)
        {
            switch (id)
            {
                case "rotorDefault1":
                    // The sign of Ratio sets the spin direction relative to the drive angle.
                    return new SawmillDriver { Type = SawmillDriverType.Rotate, Axis = 'x', Src = "disc", Ratio = 1f };
                case "rotorDefault2":
                    return new SawmillDriver { Type = SawmillDriverType.Rotate, Axis = 'x', Src = "disc", Ratio = -1f };
                case "rotorDefault3":
                    return new SawmillDriver { Type = SawmillDriverType.Rotate, Axis = 'z', Src = "disc", Ratio = -1f };
                case "rotorDefault4":
                    return new SawmillDriver { Type = SawmillDriverType.Rotate, Axis = 'x', Src = "fwd", Ratio = 1f };
                case "mainRotorTwoway":
                    // A Pivot set here takes precedence over any per-part pivot the caller passes,
                    // in PivotOf.
                    return new SawmillDriver { Type = SawmillDriverType.Rotate, Axis = 'x', Src = "theta", Ratio = -1f, Pivot = V(-0.67f, 3.5f, 0.5f) };
                // AnchorB is the same point as the sash's Point below, so the sash reads exactly
                // this rod's sliding end. With SlideB set, the only dependency is rotorDefault4.
                case "crankpit":
                    // the pin rides the rotor's spin, the other end slides along Y.
                    return new SawmillDriver { Type = SawmillDriverType.Rod, Axis = 'x', Anchor = V(0.3125f, 3.28f, 0.375f), AnchorB = V(0.5000002f, 2.15625f, 0.37499997f), PinFrom = "rotorDefault4", SlideB = true, SlideAxis = 'y', Stretch = false };
                // Follow maps that point through the crankpit matrix. Because the rod matrix
                // carries AnchorB onto the slid end, the sash moves by that end's change in Y.
                case "sash":
                    // the sash follows the crank's sliding end along Y.
                    return new SawmillDriver { Type = SawmillDriverType.Follow, Target = "crankpit", Axis = 'y', Point = V(0.5000002f, 2.15625f, 0.37499997f), Ratio = 1f, Offset = 0f };
                case "saw":
                    return new SawmillDriver { Type = SawmillDriverType.Ride, Ride = "sash" };
                case "lever_top":
                    // No PinFrom is set, so the first end stays at Anchor and only the second end
                    // is carried by the sash.
                    return new SawmillDriver { Type = SawmillDriverType.Rod, Axis = 'z', Anchor = V(1.22f, 2.88f, 1.56f), AnchorB = V(1.22f, 2.61f, 0.37f), PinFromBottom = "sash", SlideB = false, Stretch = false };
                case "lever_connector":
                    // This rod and lever_bottom name each other as dependencies, so neither ever
                    // passes the ready check in BuildMatrices. Both are handled by its closing
                    // pass in rule order, where lever_connector sees lever_bottom unbuilt and uses
                    // AnchorB unmoved.
                    return new SawmillDriver { Type = SawmillDriverType.Rod, Axis = 'x', Anchor = V(1.22f, 2.77f, 1.01f), AnchorB = V(1.22f, 2.27f, 1.125f), PinFrom = "lever_top", PinFromBottom = "lever_bottom", SlideB = false, Stretch = false };
                case "lever_bottom":
                    return new SawmillDriver { Type = SawmillDriverType.Rod, Axis = 'z', Anchor = V(1.2460938f, 2f, 0.36f), AnchorB = V(1.2460938f, 2.17f, 1.13f), PinFromBottom = "lever_connector", SlideB = false, Stretch = false };
                case "lever_active":
                    // RideRim takes precedence over PinFromBottom in RodMat. RimRadius 0.49
                    // replaces the distance-based radius fallback.
                    return new SawmillDriver { Type = SawmillDriverType.Rod, Axis = 'x', Anchor = V(1.2578125f, 2.05f, 0.545f), AnchorB = V(1.3007812f, 1.4268802f, 0.95609283f), PinFrom = "lever_bottom", PinFromBottom = "wheel", SlideB = false, Stretch = false, RideRim = true, RimPart = "wheel", RimRadius = 0.49f, WheelAxis = 'x' };
                case "spring_rotor":
                    // Both ratchets step one of 50 teeth per drive cycle. The spring rotor moves
                    // in the first half of each cycle and the wheel in the second, per their Rise
                    // windows.
                    return new SawmillDriver { Type = SawmillDriverType.Rotate, Axis = 'x', Src = "fwd", Ratio = -1f, Ratchet = true, Teeth = 50, RiseStart = 0f, RiseEnd = 0.5f };
                case "wheel":
                    return new SawmillDriver { Type = SawmillDriverType.Rotate, Axis = 'x', Src = "fwd", Ratio = -1f, Ratchet = true, Teeth = 50, Pivot = V(1.29f, 1.0390623f, 0.640625f), RiseStart = 0.5f, RiseEnd = 1f };
                // Each cycle advances −1.35 / 50 = −0.027 along z, eased over the first half of
                // the cycle.
                case "carriage":
                    // steps the full travel of -1.35 over 50 cycles.
                    return new SawmillDriver { Type = SawmillDriverType.Feed, Axis = 'z', Travel = -1.35f, Offset = 0f, Stepped = true, Cycles = 50, RiseStart = 0f, RiseEnd = 0.5f };
                case "log":
                    return new SawmillDriver { Type = SawmillDriverType.Ride, Ride = "carriage" };
                default:
                    return new SawmillDriver { Type = SawmillDriverType.Static };
            }
        }

        #region kernel port

        /// <summary>
        /// Precedence: the driver's own Pivot, then the caller's pivots[i] when it is in range and
        /// non-null, then DefaultPivot. The stored array itself is returned, and the callers here
        /// only read it.
        /// </summary>
        private static float[] PivotOf(int i, float[][] pivots)
        {
            var dv = Drivers[i];
            if (dv.Pivot != null) return dv.Pivot;
            if (pivots != null && i >= 0 && i < pivots.Length && pivots[i] != null) return pivots[i];
            return DefaultPivot;
        }

        private static int[][] BuildDeps()
        {
            // Computed once at type initialisation, so DepsOf allocates nothing per frame.
            var deps = new int[Drivers.Length][];
            for (int i = 0; i < Drivers.Length; i++) deps[i] = ComputeDeps(i);
            return deps;
        }

        private static int[] DepsOf(int i)
        {
            return PartDeps[i];
        }

        /// <summary>
        /// Ids that do not resolve are dropped, so a misspelled source yields no dependency, and
        /// RodMat then treats that end as unpinned.
        /// </summary>
        private static int[] ComputeDeps(int i)
        {
            var dv = Drivers[i];
            var list = new List<int>();
            if (dv.Type == SawmillDriverType.Rod)
            {
                if (!string.IsNullOrEmpty(dv.PinFrom)) { int j = Idx(dv.PinFrom); if (j >= 0) list.Add(j); }
                // A sliding second end is solved from the first end alone, so PinFromBottom is not
                // a dependency when SlideB is set.
                if (!dv.SlideB && !string.IsNullOrEmpty(dv.PinFromBottom)) { int j = Idx(dv.PinFromBottom); if (j >= 0) list.Add(j); }
            }
            else if (dv.Type == SawmillDriverType.Follow)
            {
                if (!string.IsNullOrEmpty(dv.Target)) { int j = Idx(dv.Target); if (j >= 0) list.Add(j); }
            }
            else if (dv.Type == SawmillDriverType.Ride)
            {
                if (!string.IsNullOrEmpty(dv.Ride)) { int j = Idx(dv.Ride); if (j >= 0) list.Add(j); }
            }
            return list.ToArray();
        }

        // Evaluates one part into st.Mats[i]. Rides copy the donor's freshly
        // built matrix so the part lands exactly on it.
        private static void EvalPart(int i, float theta, float thetaFwd, float thetaDisc, float prog,
                                     bool feedReturning, SawmillAnimState st, float[][] pivots)
        {
            var dv = Drivers[i];
            if (dv.Type == SawmillDriverType.Ride)
            {
                // A Ride copies the donor's matrix only if the donor was built this frame.
                // Otherwise the part is drawn unmoved.
                int k = Idx(dv.Ride);
                if (k >= 0 && st.Built[k]) Array.Copy(st.Mats[k], st.Mats[i], 16);
                else SetIdentity(st.Mats[i]);
                return;
            }
            AnimMat(i, dv, theta, thetaFwd, thetaDisc, prog, feedReturning, st, pivots);
        }

        /// <summary>
        /// Columns [0..15] column-major per part.  Reuses the state's matrices
        /// and flag arrays (no allocations per frame).  Parts are evaluated in
        /// dependency order; any part whose dependencies never complete is
        /// evaluated last against whatever its sources hold at that point.
        /// </summary>
        public static float[][] BuildMatrices(SawmillAnimState st, float[][] pivots,
            float theta, float thetaFwd, float thetaDisc, float prog, bool feedReturning = false)
        {
            // st.Done, st.Built and every st.Mats entry must hold at least n elements, or at least
            // 16 floats for the matrices. Nothing is resized here.
            int n = Drivers.Length;
            bool[] done = st.Done, built = st.Built;
            // Clearing resets the flags from the previous frame, so Built means built during this
            // call even though the old matrices are still in Mats.
            Array.Clear(done, 0, n);
            Array.Clear(built, 0, n);

            // dependency-ordered evaluation — Rod/Follow/Ride read the live evaluated matrices of their nodes
            int remaining = n;
            int guard = 0;
            // Each pass either completes at least one part or breaks, so at most n + 1 passes run.
            while (remaining > 0 && guard++ <= n)
            {
                bool progressed = false;
                // Parts run in index order, so a part whose dependency finishes earlier in the
                // same pass is picked up in that pass.
                for (int i = 0; i < n; i++)
                {
                    if (done[i]) continue;
                    bool ready = true;
                    int[] d = DepsOf(i);
                    for (int j = 0; j < d.Length; j++)
                        if (!done[d[j]]) { ready = false; break; }
                    if (!ready) continue;
                    EvalPart(i, theta, thetaFwd, thetaDisc, prog, feedReturning, st, pivots);
                    done[i] = true;
                    built[i] = true;
                    remaining--;
                    progressed = true;
                }
                if (!progressed) break;
            }
            // Leftover parts are evaluated once each, in index order. Each sees only sources built
            // earlier in this frame; unbuilt sources fall back to rest positions or identity. Done
            // stays false for them.
            for (int i = 0; i < n; i++)
            {
                if (done[i]) continue;
                EvalPart(i, theta, thetaFwd, thetaDisc, prog, feedReturning, st, pivots);
                built[i] = true;
            }
            // Returns the state's own array, so the next call overwrites these results.
            return st.Mats;
        }

        /// <summary>
        /// Same chain as BuildMatrices, then each part's result becomes
        /// M_total = F · M · F⁻¹ for the given facing F.
        /// </summary>
        public static float[][] BuildMatricesFacing(SawmillAnimState st, float[][] nativePivots,
            float theta, float thetaFwd, float thetaDisc, float prog, float[] facing, float[] facingInv,
            bool feedReturning = false)
        {
            // Pivots and anchors are in the unturned frame. The facing is applied only afterwards.
            var mats = BuildMatrices(st, nativePivots, theta, thetaFwd, thetaDisc, prog, feedReturning);
            // If either matrix is missing, the matrices are returned unturned.
            if (facing == null || facingInv == null) return mats;
            // Conjugating maps a vertex back into the native frame, animates it, then turns it
            // back. A Static part's identity stays identity only if facingInv is the exact inverse
            // of facing.
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                MulLeft(m, facing);  // result = F · M
                Mul(m, facingInv);   // then F⁻¹ on the right
            }
            return mats;
        }

        // derives the animated part's matrix into mats[i]
        private static void AnimMat(int i, SawmillDriver dv, float theta, float thetaFwd, float thetaDisc,
                                    float prog, bool feedReturning, SawmillAnimState st, float[][] pivots)
        {
            var mats = st.Mats;
            var a = mats[i];
            // Each case builds its matrix from scratch, and Static simply keeps the identity.
            SetIdentity(a);
            switch (dv.Type)
            {
                case SawmillDriverType.Static:
                    return;
                case SawmillDriverType.Rotate:
                    {
                        var pivot = PivotOf(i, pivots);
                        float angle;
                        if (dv.Ratchet)
                        {
                            // Without a positive Teeth count, the ratchet uses 12 teeth.
                            int teeth = dv.Teeth > 0 ? dv.Teeth : 12;
                            var step = TAU / teeth;
                            float ds = dv.RiseStart ?? 0f;
                            // The window end falls back from RiseEnd to Engage to 0.5.
                            float de = dv.RiseEnd ?? dv.Engage ?? 0.5f;
                            // When returning with SmoothReturn set, the angle ignores the drive
                            // and is a fixed step count scaled linearly by prog.
                            if (dv.SmoothReturn && feedReturning)
                                angle = CyclicStep(dv.Ratio + dv.Phase / TAU, ds, de) * step * prog;
                            else
                                angle = CyclicStep(dv.Ratio * DriveVar(dv, theta, thetaFwd, thetaDisc, prog) / TAU + dv.Phase / TAU, ds, de) * step;
                        }
                        else
                        {
                            // Example ratchet with Ratio −1, Phase zero and thetaFwd = 2.5π: cyc =
                            // −1.25, floor −2, fraction 0.75. Window [0.5, 1] gives 0.5, so −1.5
                            // teeth, about −0.188 rad. The non-ratchet case here is linear in the
                            // drive.
                            angle = dv.Ratio * DriveVar(dv, theta, thetaFwd, thetaDisc, prog) + dv.Phase;
                        }
                        // T(p)·R·T(−p) keeps the pivot fixed while the part turns about it.
                        Translate(a, pivot[0], pivot[1], pivot[2]);
                        Rot(a, dv.Axis == 'x' ? angle : 0f, dv.Axis == 'y' ? angle : 0f, dv.Axis == 'z' ? angle : 0f);
                        Translate(a, -pivot[0], -pivot[1], -pivot[2]);
                        return;
                    }
                case SawmillDriverType.Swing:
                    {
                        var pivot = PivotOf(i, pivots);
                        // Oscillates between ±AmpDeg degrees, converted to radians, as a sine of
                        // the drive.
                        float angle = dv.AmpDeg * D2R * (float)Math.Sin(dv.Ratio * DriveVar(dv, theta, thetaFwd, thetaDisc, prog) + dv.Phase);
                        Translate(a, pivot[0], pivot[1], pivot[2]);
                        Rot(a, dv.Axis == 'x' ? angle : 0f, dv.Axis == 'y' ? angle : 0f, dv.Axis == 'z' ? angle : 0f);
                        Translate(a, -pivot[0], -pivot[1], -pivot[2]);
                        return;
                    }
                case SawmillDriverType.Reciprocate:
                    {
                        // Slides back and forth by ±Amp along the axis, with no pivot involved.
                        float d = dv.Amp * (float)Math.Sin(dv.Ratio * DriveVar(dv, theta, thetaFwd, thetaDisc, prog) + dv.Phase);
                        AxisVec(dv.Axis, out float ax, out float ay, out float az);
                        Translate(a, ax * d, ay * d, az * d);
                        return;
                    }
                case SawmillDriverType.Feed:
                    {
                        AxisVec(dv.Axis, out float fx, out float fy, out float fz);
                        float d;
                        if (dv.Stepped)
                        {
                            // Without a positive Cycles count, the feed uses 50 cycles.
                            int c = dv.Cycles > 0 ? dv.Cycles : 50;
                            float ds = dv.RiseStart ?? 0f;
                            float de = dv.RiseEnd ?? 0.5f;
                            // Example with Offset zero: prog = 0.5 gives c·prog = 25, so 25 ×
                            // −0.027 = −0.675. prog = 0.51 gives 25.5, whose fraction reaches re =
                            // 0.5, so the feed is already at 26 steps, −0.702.
                            d = (dv.SmoothReturn && feedReturning)
                                ? dv.Offset + dv.Travel * prog
                                : dv.Offset + CyclicStep(c * prog, ds, de) * (dv.Travel / c);
                        }
                        else d = dv.Offset + dv.Travel * prog;
                        Translate(a, fx * d, fy * d, fz * d);
                        return;
                    }
                case SawmillDriverType.Follow:
                    {
                        AxisVec(dv.Axis, out float gx, out float gy, out float gz);
                        // The followed point is Point if set, otherwise this part's pivot.
                        var f = dv.Point ?? PivotOf(i, pivots);
                        int ti = Idx(dv.Target);
                        float displacement = 0f;
                        if (ti >= 0 && st.Built[ti])
                        {
                            // Maps the rest point through the target's current matrix to find
                            // where it is now.
                            Vec(st.Mats[ti], f[0], f[1], f[2], out float wx, out float wy, out float wz);
                            displacement = (wx - f[0]) * gx + (wy - f[1]) * gy + (wz - f[2]) * gz;  // displacement of the point along the axis
                        }
                        // an unbuilt target leaves the displacement at zero
                        displacement = dv.Ratio * displacement + dv.Offset;
                        // The whole part translates by the projected displacement, times Ratio
                        // plus Offset.
                        Translate(a, gx * displacement, gy * displacement, gz * displacement);
                        return;
                    }
                case SawmillDriverType.Rod:
                    RodMat(i, dv, st, pivots);
                    return;
            }
        }

        // A rod runs from its anchor to its second anchor.  The first end is
        // carried by PinFrom; the second end either rides a wheel's rim, slides
        // along an axis, or is carried by PinFromBottom.  The rest-pose rod is
        // then moved onto the first end and turned onto the new direction.
        private static void RodMat(int i, SawmillDriver dv, SawmillAnimState st, float[][] pivots)
        {
            // A missing anchor uses the pivot, so a rod with neither anchor set has zero length
            // and gets the clamped length below.
            var anchor = dv.Anchor ?? PivotOf(i, pivots);
            var anchorB = dv.AnchorB ?? PivotOf(i, pivots);
            float jx = anchorB[0] - anchor[0], jy = anchorB[1] - anchor[1], jz = anchorB[2] - anchor[2];
            // A is the rest length. The clamp keeps the divisions by A finite.
            float A = (float)Math.Sqrt(jx * jx + jy * jy + jz * jz);
            if (A < 1e-4f) A = 1e-4f;

            // terminal A's evaluated position = the rod's anchor
            int ia = Idx(dv.PinFrom);
            float pax, pay, paz;
            // The first end is the anchor carried by PinFrom's matrix, or stays at rest when there
            // is no PinFrom or it is unbuilt.
            if (!string.IsNullOrEmpty(dv.PinFrom) && ia >= 0 && st.Built[ia])
                Vec(st.Mats[ia], anchor[0], anchor[1], anchor[2], out pax, out pay, out paz);
            else { pax = anchor[0]; pay = anchor[1]; paz = anchor[2]; }

            float pbx, pby, pbz;
            float stretch = 1f;
            if (dv.RideRim)
            {
                // the rod's second end sits on the wheel's rim: intersect the circle
                // about the wheel with the sphere about the rod's first end and keep
                // the solution nearer the rest position of the second end.
                int iw = Idx(dv.RimPart);
                // The rim centre is the rim part's pivot, which for wheel is its fixed Pivot.
                float[] wheel = iw >= 0 ? PivotOf(iw, pivots) : RimCentreFallback;
                AxisVec(dv.WheelAxis, out float axx, out float axy, out float axz);
                float rimR;
                if (dv.RimRadius.HasValue && dv.RimRadius.Value > 0f)
                    rimR = dv.RimRadius.Value;
                else
                {
                    // Without a positive RimRadius, the rim passes through the rest position of
                    // the second end.
                    rimR = (float)Math.Sqrt((anchorB[0] - wheel[0]) * (anchorB[0] - wheel[0])
                                            + (anchorB[1] - wheel[1]) * (anchorB[1] - wheel[1])
                                            + (anchorB[2] - wheel[2]) * (anchorB[2] - wheel[2]));
                    if (rimR < 1e-4f) rimR = 1e-4f;
                }

                // axial separation, then the circle-circle intersection in the
                // plane perpendicular to the wheel axis
                float dot = pax * axx + pay * axy + paz * axz;
                // The second end is held in the plane through AnchorB perpendicular to the wheel
                // axis. p is the first end's axial distance from that plane.
                float axE = anchorB[0] * axx + anchorB[1] * axy + anchorB[2] * axz;
                float p = axE - dot;
                // Squared radius of the circle where the rod-length sphere meets that plane,
                // clamped to 0 when the plane is out of reach.
                float q = Math.Max(0f, A * A - p * p);
                // The first end and the wheel centre are projected into the plane through the
                // origin. The solution is lifted back by axE afterwards.
                float ux = pax - axx * dot, uy = pay - axy * dot, uz = paz - axz * dot;
                float Cx = wheel[0] * axx + wheel[1] * axy + wheel[2] * axz;
                float ex = wheel[0] - axx * Cx, ey = wheel[1] - axy * Cx, ez = wheel[2] - axz * Cx;
                float dex = ex - ux, dey = ey - uy, dez = ez - uz;
                float d = (float)Math.Sqrt(dex * dex + dey * dey + dez * dez);
                if (d < 1e-6f) d = 1e-6f;
                float eux = dex / d, euy = dey / d, euz = dez / d;
                // Standard circle-circle step: alpha is the distance from u along the centre line
                // to the chord midpoint. Example: d = 1, q = 1, rimR = 1 gives alpha = 0.5 and h ≈
                // 0.866.
                float alpha = (d * d + q - rimR * rimR) / (2f * d);
                // When the circles do not meet, h clamps to 0 and both candidates collapse onto
                // the centre line.
                float h = (float)Math.Sqrt(Math.Max(0f, q - alpha * alpha));
                float uxo = ux + eux * alpha, uyo = uy + euy * alpha, uzo = uz + euz * alpha;
                // axis × eu lies in the plane and across the centre line, giving the direction of
                // the two intersections.
                float bx = axy * euz - axz * euy, by = axz * eux - axx * euz, bz = axx * euy - axy * eux;
                float bn = (float)Math.Sqrt(bx * bx + by * by + bz * bz);
                if (bn == 0f) bn = 1f;
                bx /= bn; by /= bn; bz /= bn;
                float Xx = uxo + bx * h + axx * axE, Xy = uyo + by * h + axy * axE, Xz = uzo + bz * h + axz * axE;
                float Yx = uxo - bx * h + axx * axE, Yy = uyo - by * h + axy * axE, Yz = uzo - bz * h + axz * axE;
                // keep the intersection nearer the second end's rest position
                float dX = (Xx - anchorB[0]) * (Xx - anchorB[0]) + (Xy - anchorB[1]) * (Xy - anchorB[1]) + (Xz - anchorB[2]) * (Xz - anchorB[2]);
                float dY = (Yx - anchorB[0]) * (Yx - anchorB[0]) + (Yy - anchorB[1]) * (Yy - anchorB[1]) + (Yz - anchorB[2]) * (Yz - anchorB[2]);
                // Ties keep X.
                if (dX <= dY) { pbx = Xx; pby = Xy; pbz = Xz; }
                else { pbx = Yx; pby = Yy; pbz = Yz; }
            }
            else if (dv.SlideB)
            {
                AxisVec(dv.SlideAxis, out float sx, out float sy, out float sz);
                float rx = pax - anchorB[0], ry = pay - anchorB[1], rz = paz - anchorB[2];
                // Solves |AnchorB + s·axis − pa| = A, the root being s = e − √(e² − (rr − A²)). At
                // rest, rr = A², so s = e − |e|, which is 0 when the first end is at or above
                // AnchorB along the axis. A negative discriminant clamps, and the end goes to the
                // nearest point on the line.
                float e = rx * sx + ry * sy + rz * sz;
                float rr = rx * rx + ry * ry + rz * rz;
                float qdisc = Math.Max(0f, e * e - (rr - A * A));
                float s = e - (float)Math.Sqrt(qdisc);
                pbx = anchorB[0] + sx * s; pby = anchorB[1] + sy * s; pbz = anchorB[2] + sz * s;
            }
            else
            {
                int ib = Idx(dv.PinFromBottom);
                if (!string.IsNullOrEmpty(dv.PinFromBottom) && ib >= 0 && st.Built[ib])
                    Vec(st.Mats[ib], anchorB[0], anchorB[1], anchorB[2], out pbx, out pby, out pbz);
                else { pbx = anchorB[0]; pby = anchorB[1]; pbz = anchorB[2]; }
                float dist = (float)Math.Sqrt((pbx - pax) * (pbx - pax) + (pby - pay) * (pby - pay) + (pbz - paz) * (pbz - paz));
                // Only with Stretch set does the rod scale to the pins' current distance.
                // Otherwise it keeps length A and just points toward pb.
                stretch = dv.Stretch ? dist / A : 1f;
            }

            // rest direction and animated direction, both normalised
            float ddx = anchorB[0] - anchor[0], ddy = anchorB[1] - anchor[1], ddz = anchorB[2] - anchor[2];
            // The animated direction runs from the first end to the solved second end, and len is
            // clamped like A.
            float dax = pbx - pax, day = pby - pay, daz = pbz - paz;
            float len = (float)Math.Sqrt(dax * dax + day * day + daz * daz);
            if (len < 1e-4f) len = 1e-4f;
            // Rot3 and Rot4 are reused scratch buffers in the state, so the rod costs no
            // allocations per frame.
            AlignRot3(ddx / A, ddy / A, ddz / A, dax / len, day / len, daz / len, st.Rot3);
            Rot3to4(st.Rot3, st.Rot4);

            // translate to the first end, orient, scale uniformly, undo the anchor
            var m = st.Mats[i];
            // M = T(pa)·R·S·T(−anchor), so Anchor lands exactly on pa and the rest of the rod
            // turns about it.
            SetIdentity(m);
            Translate(m, pax, pay, paz);
            Mul(m, st.Rot4);
            if (stretch != 1f) Scale(m, stretch, stretch, stretch);
            Translate(m, -anchor[0], -anchor[1], -anchor[2]);
        }

        private static float Sq(float v) { return v * v; }

        #endregion
    }
}
