/*
 * Holds plain data for the chopper's animation: a mutable driver description with a default per
 * field, and a per-part animation state. Every array in that state has one entry for each entry in
 * ChopperParts.Rules.
 */
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking
{
    public sealed class ChopperDriver
    {
        public ChopperDriverType Type;
        public float Phase;
        public float AmpDeg;
        public float Amp;
        public char Axis = 'z';
        public string Src = "fwd";
        public float[] Pivot;
        public string Ride;
        public float Ratio = 1f;
        public string Mode = "rotate";
        public float Cycles = 1f, RiseFrac = 0.6f, DropFrac = 0.12f;
        public int Rise = 1;
    }

    /// <summary>
    /// Per-part 4x4 transform matrices of the chopper animation, with done/built flags per part.
    /// </summary>
    public sealed class ChopperAnimState
    {
        internal readonly float[][] Mats;
        internal readonly bool[] Done;
        internal readonly bool[] Built;
        /// <summary>
        /// Each part gets its own 16-float matrix up front. The Done and Built flags start false
        /// for every part.
        /// </summary>
        private ChopperAnimState(int n)
        {
            Mats = new float[n][];
            for (int i = 0; i < n; i++) Mats[i] = new float[16];
            Done = new bool[n];
            Built = new bool[n];
        }
        public static ChopperAnimState Create() => new(ChopperParts.Rules.Length);
    }
}
