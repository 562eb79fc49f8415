/*
 * Gives a stack's progress through its Dry transition, from the per-transition hour arrays kept in
 * its transition state.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking
{
    public partial class ItemIwGreenBark
    {
        // The share (0..1) of the Dry transition the stack has gone through, read from its transition state.
        private static float DriedFraction(ItemStack stack)
        {
            TransitionableProperties[] props = stack?.Collectible?.TransitionableProps;
            int i = props == null ? -1 : Array.FindIndex(props, p => p.Type == EnumTransitionType.Dry);
            if (i < 0 || !(stack.Attributes["transitionstate"] is ITreeAttribute state)) return 0f;

            float[] fresh = (state["freshHours"] as FloatArrayAttribute)?.value;
            float[] span = (state["transitionHours"] as FloatArrayAttribute)?.value;
            float[] done = (state["transitionedHours"] as FloatArrayAttribute)?.value;
            // Any missing array or a zero span gives 0, so the division below never runs on a span
            // of zero.
            if (fresh == null || span == null || done == null || i >= done.Length || span[i] <= 0) return 0f;
            // Fresh hours come off first: with freshHours 24, transitionHours 48 and
            // transitionedHours 48, the result is (48 - 24) / 48 = 0.5; a stack still in its fresh
            // hours comes out negative and is clamped to 0.
            return GameMath.Clamp((done[i] - fresh[i]) / span[i], 0f, 1f);
        }
    }
}
