// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
namespace Vintagestory.API.MathTools;

public class BlockPos { }
public class BlockFacing { }
public class Cuboidf { }
public class Vec3d { }
public class Vec3f { }
public class Vec3i { }
public static class GameMath { }
public class Matrixf { }
public class Size2i { }
