// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
namespace Vintagestory.API.Common;

public class Shape { }
public class ShapeElement { }
public class ShapeElementFace { }
public class Animation { }
public class SimpleParticleProperties { }
public enum EnumAxis { X, Y, Z }
