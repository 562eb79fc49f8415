// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// A real 4x4 matrix, column-major in Values (Values[12..14] hold the translation); every operation
// post-multiplies (M = M * T), so vertices get the last-applied transform first.
using System;

namespace Vintagestory.API.MathTools;

public class Matrixf
{
    public float[] Values = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
    public Matrixf() { }

    public Matrixf Identity()
    {
        for (int i = 0; i < 16; i++) Values[i] = i % 5 == 0 ? 1f : 0f;
        return this;
    }

    public Matrixf Set(float[] values) { Array.Copy(values, Values, 16); return this; }

    public Matrixf Translate(float x, float y, float z)
    {
        var m = Values;
        for (int i = 0; i < 4; i++) m[12 + i] += m[i] * x + m[4 + i] * y + m[8 + i] * z;
        return this;
    }

    public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);

    // Right-handed rotation about Y: x' = x cos + z sin, z' = -x sin + z cos.
    public Matrixf RotateYDeg(float deg)
    {
        double rad = deg * Math.PI / 180.0;
        float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
        var m = Values;
        for (int i = 0; i < 4; i++)
        {
            float c0 = m[i], c2 = m[8 + i];
            m[i] = c0 * c - c2 * s;
            m[8 + i] = c0 * s + c2 * c;
        }
        return this;
    }

    // M = M * b (b column-major).
    public Matrixf Mul(float[] b)
    {
        var a = (float[])Values.Clone();
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
                Values[col * 4 + row] = a[row] * b[col * 4] + a[4 + row] * b[col * 4 + 1] + a[8 + row] * b[col * 4 + 2] + a[12 + row] * b[col * 4 + 3];
        return this;
    }
}
