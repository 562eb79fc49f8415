// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using System;

namespace Vintagestory.API.MathTools;

public class Cuboidf
{
    public float X1, Y1, Z1, X2, Y2, Z2;
    public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
    public Cuboidf Clone() => (Cuboidf)MemberwiseClone();
    public Cuboidf OffsetCopy(float dx, float dy, float dz) => new(X1 + dx, Y1 + dy, Z1 + dz, X2 + dx, Y2 + dy, Z2 + dz);

    // Rotates the box by the given degrees about X, then Y, then Z (right-handed: +90° about Y turns +Z into +X)
    // around the origin point, and returns the axis-aligned box that holds the rotated corners.
    public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin)
    {
        double ax = degX * Math.PI / 180, ay = degY * Math.PI / 180, az = degZ * Math.PI / 180;
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        for (int i = 0; i < 8; i++)
        {
            double x = ((i & 1) == 0 ? X1 : X2) - origin.X, y = ((i & 2) == 0 ? Y1 : Y2) - origin.Y, z = ((i & 4) == 0 ? Z1 : Z2) - origin.Z;
            Rot(ref y, ref z, ax);
            Rot(ref z, ref x, ay);
            Rot(ref x, ref y, az);
            x += origin.X; y += origin.Y; z += origin.Z;
            minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); maxZ = Math.Max(maxZ, z);
        }
        return new((float)R(minX), (float)R(minY), (float)R(minZ), (float)R(maxX), (float)R(maxY), (float)R(maxZ));
    }

    // Rotation in the (a, b) plane by angle: a' = a cos - b sin, b' = a sin + b cos.
    static void Rot(ref double a, ref double b, double angle)
    {
        if (angle == 0) return;
        double c = Math.Cos(angle), s = Math.Sin(angle), na = a * c - b * s, nb = a * s + b * c;
        a = na; b = nb;
    }

    // Drops float noise from cos(90°) and the like.
    static double R(double v) => Math.Round(v, 5);
}
