// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System;

namespace Vintagestory.API.MathTools;

public class BlockPos : IEquatable<BlockPos>
{
    public const int DimensionBoundary = 32768;
    public int X, Y, Z, dimension;
    public BlockPos(int dim) { dimension = dim; }
    public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
    public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }
    public int InternalY => Y + dimension * DimensionBoundary;
    public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
    public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
    public BlockPos SetDimension(int dim) { dimension = dim; return this; }
    public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz, dimension);
    public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
    public BlockPos Add(BlockFacing facing, int length = 1) { X += facing.Normali.X * length; Y += facing.Normali.Y * length; Z += facing.Normali.Z * length; return this; }
    public BlockPos UpCopy(int length = 1) => AddCopy(0, length, 0);
    public Vec3d ToVec3d() => new Vec3d(X, InternalY, Z);
    public double DistanceSqToNearerEdge(double x, double y, double z)
    {
        double dx = x - X, dy = y - Y, dz = z - Z;
        if (dx > 0) dx = dx <= 1 ? 0 : dx - 1;
        if (dy > 0) dy = dy <= 1 ? 0 : dy - 1;
        if (dz > 0) dz = dz <= 1 ? 0 : dz - 1;
        return dx * dx + dy * dy + dz * dz;
    }
    public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z && dimension == other.dimension;
    public override bool Equals(object obj) => obj is BlockPos p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
    public override string ToString() => X + ", " + Y + ", " + Z + (dimension != 0 ? " : " + dimension : "");
}

public class Vec3d
{
    public double X, Y, Z;
    public Vec3d() { }
    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
    public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
    public double SquareDistanceTo(double x, double y, double z) { double dx = X - x, dy = Y - y, dz = Z - z; return dx * dx + dy * dy + dz * dz; }
}

public class Vec3f
{
    public float X, Y, Z;
    public Vec3f() { }
    public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
}

public class Vec3i
{
    public int X, Y, Z;
    public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
}

public class Size2i
{
    public int Width, Height;
    public Size2i(int width, int height) { Width = width; Height = height; }
}
