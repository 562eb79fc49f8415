/*
 * Holds the sawmill's animation data: SawmillDriver is a plain settings object, with defaults
 * where one is given, and SawmillAnimState keeps one state slot per part rule, created at a fixed
 * size.
 */
using System;
using System.Collections.Concurrent;

namespace ImmersiveWoodworking;

// One transform on a workpiece.
public sealed class SawmillDriver
{
    public SawmillDriverType Type;
    public char Axis = 'x';
    public float Phase;
    public bool Ratchet;
    /// <summary>
    /// The nullable floats can be left unset, which is kept apart from an explicit zero.
    /// </summary>
    public float? RiseStart;
    public float? RiseEnd;
    public float? Engage;
    public bool Stepped;
    public bool SmoothReturn;
    public float Travel;

    public string Src = "theta";
    public float Ratio = 1f;
    public int Teeth = 12;
    public int Cycles = 50;

    public float Offset;
    public float Amp;
    public float AmpDeg;
    public float[] Pivot;
    public float[] Anchor;

    public float[] AnchorB;
    public string PinFrom;
    public string PinFromBottom;
    public bool SlideB;
    public bool RideRim;

    public string RimPart;
    public float? RimRadius;
    public float[] Point;

    public string Target;
    public char SlideAxis = 'y';
    public bool Stretch = true;

    public char WheelAxis = 'x';
    public string Ride;
}

// Per-machine animation state: one transform matrix per part plus scratch rotation buffers.
public sealed class SawmillAnimState
{
    internal readonly float[][] Mats;
    internal readonly bool[] Done;
    internal readonly bool[] Built;

    internal readonly float[] Rot3 = new float[9];
    internal readonly float[] Rot4 = new float[16];

    private SawmillAnimState(int n)
    {
        // Each part gets its own 16-float matrix, so the parts never share a buffer.
        Mats = new float[n][];
        for (int i = 0; i < n; i++) Mats[i] = new float[16];
        // Done and Built run parallel to Mats; index i in all three refers to the same part.
        Done = new bool[n];
        Built = new bool[n];
    }

    /// <summary>
    /// The size comes from SawmillParts.Rules.Length when the state is created.
    /// </summary>
    public static SawmillAnimState Create() => new(SawmillParts.Rules.Length);
}
