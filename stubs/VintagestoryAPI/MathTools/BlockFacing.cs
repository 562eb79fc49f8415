// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Conventions: north = -Z, east = +X, south = +Z, west = -X, up = +Y, down = -Y.
// ALLFACES (by Index): north, east, south, west, up, down.
// HORIZONTALS_ANGLEORDER (by HorizontalAngleIndex, counter-clockwise seen from above): east 0°, north 90°, west 180°, south 270°.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.MathTools;

public class BlockFacing
{
    public static readonly BlockFacing NORTH = new("north", 0, 1, new Vec3i(0, 0, -1), EnumAxis.Z);
    public static readonly BlockFacing EAST = new("east", 1, 0, new Vec3i(1, 0, 0), EnumAxis.X);
    public static readonly BlockFacing SOUTH = new("south", 2, 3, new Vec3i(0, 0, 1), EnumAxis.Z);
    public static readonly BlockFacing WEST = new("west", 3, 2, new Vec3i(-1, 0, 0), EnumAxis.X);
    public static readonly BlockFacing UP = new("up", 4, -1, new Vec3i(0, 1, 0), EnumAxis.Y);
    public static readonly BlockFacing DOWN = new("down", 5, -1, new Vec3i(0, -1, 0), EnumAxis.Y);
    public static readonly BlockFacing[] ALLFACES = [NORTH, EAST, SOUTH, WEST, UP, DOWN];
    public static readonly BlockFacing[] HORIZONTALS = [NORTH, EAST, SOUTH, WEST];
    public static readonly BlockFacing[] HORIZONTALS_ANGLEORDER = [EAST, NORTH, WEST, SOUTH];

    BlockFacing(string code, int index, int horizontalAngleIndex, Vec3i normali, EnumAxis axis)
    {
        Code = code; Index = index; HorizontalAngleIndex = horizontalAngleIndex; Normali = normali; Axis = axis;
    }

    public string Code { get; }
    public int Index { get; }
    public int HorizontalAngleIndex { get; }
    public Vec3i Normali { get; }
    public EnumAxis Axis { get; }
    public bool IsVertical => Index >= 4;
    public BlockFacing Opposite => ALLFACES[Index < 4 ? (Index + 2) % 4 : 9 - Index];

    public static BlockFacing FromCode(string code)
    {
        if (code == null) return null;
        foreach (var f in ALLFACES) if (string.Equals(f.Code, code, StringComparison.OrdinalIgnoreCase)) return f;
        return null;
    }

    // Yaw 0 looks north (-Z), yaw PI/2 looks west (-X): the look direction is (-sin yaw, -cos yaw).
    public static BlockFacing HorizontalFromYaw(float yaw)
        => HORIZONTALS_ANGLEORDER[GameMath.Mod((int)Math.Round(yaw / GameMath.PIHALF) + 1, 4)];
}
