using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking
{
    /// <summary>
    /// Half a log's placement: which way it is rotated, which axis it runs along, and its face.
    /// The code doubles as the JSON shape-variant code: <c>{rot}-{run}-{face}</c>.
    /// </summary>
    public readonly struct HalfLogState
    {
        /// <summary>
        /// Rot is a BlockFacing code, Run is one of "ns", "we" or "ud", and Face is the face code.
        /// ToString joins them into the variant, e.g. "north-we-split".
        /// </summary>
        public readonly string Rot, Run, Face;

        public HalfLogState(string rot, string run, string face)
        {
            Rot = rot;
            Run = run;
            Face = face;
        }

        public override string ToString() => Rot + "-" + Run + "-" + Face;
    }

    public static class HalfLogPlacement
    {
        /// <summary>The face code every placement uses.</summary>
        public const string DefaultFace = "split";

        /// <summary>A click this close to the clicked face's middle places the half facing away from that face.</summary>
        const double CenterRadius = 0.3;

        /// <summary>
        /// Initial selection: the rotation comes from where on the face the cursor hit, the run from the
        /// player's facing.
        /// </summary>
        public static HalfLogState Select(BlockFacing face, Vec3d hitPosition, float yaw)
        {
            var rot = RotFor(face, hitPosition);
            return new HalfLogState(rot.Code, RunFor(rot, yaw), DefaultFace);
        }

        /// <summary>The initial selection for a player's completed placement click.</summary>
        public static HalfLogState Select(BlockSelection blockSel, IPlayer byPlayer)
            => Select(blockSel.Face, blockSel.HitPosition, byPlayer.Entity.Pos.Yaw);

        /// <summary>
        /// The rotation for a click: near the face's middle the opposite of the clicked face, otherwise toward
        /// the edge of the face the cursor is nearest to.
        /// </summary>
        public static BlockFacing RotFor(BlockFacing face, Vec3d hitPosition)
        {
            if (hitPosition == null) return face.Opposite;
            // Distances from the middle of the face, in block units from 0 to 0.5. The coordinate
            // along the face's own axis is read but not used by that face's case.
            double x = Math.Abs(hitPosition.X - 0.5), h = Math.Abs(hitPosition.Y - 0.5), z = Math.Abs(hitPosition.Z - 0.5);
            switch (face.Axis)
            {
                case EnumAxis.X: // east/west face: toward north/south or up/down
                    // Both in-face distances must be under 0.3 to count as the middle. For
                    // example, a hit at Z 0.6, Y 0.45 on an east face gives the opposite face,
                    // west.
                    if (z < CenterRadius && h < CenterRadius) return face.Opposite;
                    // On a tie between the two axes, the vertical direction wins.
                    if (z > h) return hitPosition.Z < 0.5 ? BlockFacing.NORTH : BlockFacing.SOUTH;
                    return hitPosition.Y < 0.5 ? BlockFacing.DOWN : BlockFacing.UP;
                case EnumAxis.Y: // up/down face: toward north/south or east/west
                    if (z < CenterRadius && x < CenterRadius) return face.Opposite;
                    if (z > x) return hitPosition.Z < 0.5 ? BlockFacing.NORTH : BlockFacing.SOUTH;
                    return hitPosition.X < 0.5 ? BlockFacing.WEST : BlockFacing.EAST;
                default: // north/south face: toward east/west or up/down
                    if (x < CenterRadius && h < CenterRadius) return face.Opposite;
                    if (x > h) return hitPosition.X < 0.5 ? BlockFacing.WEST : BlockFacing.EAST;
                    return hitPosition.Y < 0.5 ? BlockFacing.DOWN : BlockFacing.UP;
            }
        }

        /// <summary>The run across the player's aim, or up/down when that is the rotation's own axis.</summary>
        public static string RunFor(BlockFacing rot, float yaw)
        {
            // Looking north or south (the Z axis) gives a run along X, and the other way round.
            var across = BlockFacing.HorizontalFromYaw(yaw).Axis == EnumAxis.X ? EnumAxis.Z : EnumAxis.X;
            // When the run across the aim would lie along the rotation's own axis, it becomes
            // up/down instead.
            return RunCode(across == rot.Axis ? EnumAxis.Y : across);
        }

        /// <summary>
        /// Any code other than "ns" or "we", including null, reads as the Y axis.
        /// </summary>
        public static EnumAxis RunAxis(string run) => run == "ns" ? EnumAxis.Z : run == "we" ? EnumAxis.X : EnumAxis.Y;

        public static string RunCode(EnumAxis axis)
            => axis == EnumAxis.Z ? "ns" : axis == EnumAxis.X ? "we" : "ud";
    }
}
