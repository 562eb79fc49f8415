using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking;

// Render decisions for the sawmill: whether there is anything to draw and whether the machine is out of view.
internal static class MachineRenderGate
{
    // No mover mesh built and no workpiece: nothing to draw.
    public static bool NothingToDraw(bool hasMoverMesh, bool hasWorkpiece) => !hasMoverMesh && !hasWorkpiece;

    // A sphere of radius 4 around (0.5, 2, 0.5) relative to the block origin encloses the whole machine.
    private const double CentreX = 0.5, CentreY = 2, CentreZ = 0.5;
    /// <summary>
    /// The bound is in blocks; the sphere reaches from y = -2 to y = 6 around the block origin.
    /// </summary>
    private const double CullRadius = 4;

    public static bool OutOfView(ICoreClientAPI api, BlockPos pos, EnumRenderStage stage)
    {
        // Only the opaque stage is culled.
        if (stage != EnumRenderStage.Opaque)
            return false;

        return !api.Render.DefaultFrustumCuller.SphereInFrustum(
            pos.X + CentreX, pos.Y + CentreY, pos.Z + CentreZ, CullRadius);
    }
}
