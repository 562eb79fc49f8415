// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
namespace Vintagestory.API.MathTools;

public static class GameMath
{
    public const float PIHALF = (float)System.Math.PI / 2f;
    public const float DEG2RAD = (float)System.Math.PI / 180f;
    public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
    public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
    public static double Clamp(double val, double min, double max) => val < min ? min : val > max ? max : val;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Mod(int k, int n) => ((k % n) + n) % n;
}
