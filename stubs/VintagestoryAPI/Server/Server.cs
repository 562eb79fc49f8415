// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
namespace Vintagestory.API.Server;

public interface ICoreServerAPI : Vintagestory.API.Common.ICoreAPI { }
public interface IServerPlayer : Vintagestory.API.Common.IPlayer { }
