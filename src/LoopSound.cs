using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking;

// One looping sound that turns itself on and off. It is only loaded while the listener is in range, and a hysteresis
// keeps a machine at the edge of that range from flapping between loaded and released.
internal sealed class LoopSound
{
    /// <summary>
    /// A sound that stays stopped for this long is disposed, not kept loaded.
    /// </summary>
    private const float IdleReleaseSeconds = 10f;
    /// <summary>
    /// Release distance is range times 1.25; with a range of 16, a new sound loads only within 16
    /// blocks and a loaded one is freed only beyond 20.
    /// </summary>
    private const float FarReleaseFactor = 1.25f;
    // Wait before trying again after the engine handed back a disposed sound.
    private const float RetryAfterSeconds = 5f;

    private readonly AssetLocation location;
    private readonly float volume;
    private readonly float range;
    private readonly float fadeSeconds;

    private ILoadedSound snd;
    private bool started;
    private float idleSeconds;
    private float retryIn;

    internal LoopSound(AssetLocation location, float volume, float range, float fadeSeconds = 0f)
    {
        this.location = location;
        this.volume = volume;
        this.range = range;
        this.fadeSeconds = fadeSeconds;
    }

    internal void Update(ICoreClientAPI capi, float dt, bool shouldPlay, Vec3d at)
    {
        // With no client API there is nothing to play or release.
        if (capi == null) return;

        // The engine may dispose the sound on its own; holding on to it would mean using a disposed object.
        if (snd != null && snd.IsDisposed)
        {
            snd = null;
            started = false;
        }

        // The retry cooldown counts down on every update.
        if (retryIn > 0f)
            retryIn -= dt;

        // Stopping fades out or stops, but the sound stays loaded until the idle timeout, so a
        // quick restart needs no reload.
        if (!shouldPlay)
        {
            if (started) StopNow();
            if (snd == null) return;
            idleSeconds += dt;
            if (idleSeconds >= IdleReleaseSeconds) Release();
            return;
        }

        idleSeconds = 0f;
        float distSq = ListenerDistanceSquared(capi, at);

        // Cull on the squared distance. A loaded sound is only released beyond the wider range, and a new one is
        // only loaded inside the normal range.
        if (distSq > range * range * FarReleaseFactor * FarReleaseFactor)
        {
            Release();
            return;
        }

        if (snd == null && distSq > range * range)
            return;

        if (snd == null)
        {
            // Do not try to load again while the cooldown runs.
            if (retryIn > 0f) return;

            snd = capi.World.LoadSound(new SoundParams
            {
                Location = location,
                ShouldLoop = true,
                DisposeOnFinish = false, // started and stopped repeatedly; disposing on finish would take it away
                RelativePosition = false,
                Position = new Vec3f((float)at.X, (float)at.Y, (float)at.Z),
                Volume = volume,
                Range = range,
            });

            // No sound could be loaded; do not try again.
            if (snd == null)
            {
                // An infinite cooldown never counts down, so loading is never tried again for this
                // instance.
                retryIn = float.PositiveInfinity;
                return;
            }

            // The engine may hand back a disposed sound rather than null; drop it and try again later.
            if (snd.IsDisposed)
            {
                snd = null;
                retryIn = RetryAfterSeconds;
                return;
            }
        }
        else if (!started)
        {
            // Only moved while it is not playing.
            snd.SetPosition((float)at.X, (float)at.Y, (float)at.Z);
        }

        // Start and fade run only on the transition into playing, not on every update.
        if (started)
            return;

        started = true;
        if (fadeSeconds <= 0f)
        {
            if (!snd.IsPlaying) snd.Start();
            snd.SetVolume(volume);
        }
        else if (snd.IsPlaying)
        {
            // The sound is still playing from an earlier fade-out, so it is faded back up without
            // a restart.
            snd.FadeTo(volume, fadeSeconds, null);
        }
        else
        {
            snd.Start();
            // It starts at zero volume and is then faded up, which avoids a burst at full volume.
            snd.SetVolume(0f);
            snd.FadeTo(volume, fadeSeconds, null);
        }
    }

    internal void Dispose()
    {
        // Stop before dispose, so a playing loop is cut off rather than left sounding.
        if (snd != null && snd.IsPlaying) snd.Stop();
        Release();
    }

    private void StopNow()
    {
        started = false;
        idleSeconds = 0f;

        if (snd == null || snd.IsDisposed)
            return;

        // Fade out when a fade time is set, otherwise stop at once.
        if (fadeSeconds > 0f) snd.FadeOutAndStop(fadeSeconds);
        else if (snd.IsPlaying) snd.Stop();
    }

    private void Release()
    {
        started = false;
        idleSeconds = 0f;
        snd?.Dispose();
        snd = null;
    }

    // Squared distance from the point to the listener's current position; zero when there is no player entity.
    private static float ListenerDistanceSquared(ICoreClientAPI capi, Vec3d at)
    {
        EntityPlayer player = capi.World.Player?.Entity;
        // With no player entity the distance counts as zero, so the sound is treated as in range.
        if (player == null)
            return 0f;

        return (float)at.SquareDistanceTo(player.Pos.X, player.Pos.Y, player.Pos.Z);
    }
}
