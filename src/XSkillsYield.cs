using System;

namespace ImmersiveWoodworking;

/// <summary>
/// xSkills yield helper: expresses a fractional yield multiplier as ONE roll —
/// take the floor, add one more on a roll against the fractional remainder.
/// </summary>
internal static class XSkillsYield
{
	/// <summary>Returns a count whose expected value equals
	/// <paramref name="amount"/> × <paramref name="factor"/>.</summary>
	public static int ChanceScaled(int amount, float factor, Random rand)
	{
		// A non-positive amount or factor always gives 0, so negative counts never come out.
		if (amount <= 0 || factor <= 0f) return 0;
		float scaled = amount * factor;
		int whole = (int)scaled;
		float fraction = scaled - whole;
		// Example: amount 3, factor 1.5 gives 4.5, so the result is 4 plus one more about half the
		// time, averaging 4.5. The fraction > 0 test keeps exact multiples from ever rolling.
		if (fraction > 0f && fraction >= rand.NextDouble()) whole++;
		return whole;
	}
}
