namespace ImmersiveWoodworking;

// Lifetimes of the sawmill's particles.
internal static class ParticleLife
{
    // Speed factor applied to particle lifetimes.
    internal const float EngineMultiplier = 5;

    // Scales a lifetime in seconds by the speed factor.
    internal static float Seconds(float seconds)
    {
        // Divides, so a larger factor gives a shorter life; 2 seconds becomes 0.4.
        return seconds / EngineMultiplier;
    }
}
