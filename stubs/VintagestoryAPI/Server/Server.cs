// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Interfaces only: a host program implements the server api, its events, its network and its players.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Server;

public interface ICoreServerAPI : ICoreAPI
{
    IServerNetworkAPI Network { get; }
    new IServerEventAPI Event { get; }
}

public interface IServerEventAPI : IEventAPI
{
    event PlayerDelegate PlayerJoin;
    event BlockPlacedDelegate DidPlaceBlock;
    event BlockUsedDelegate DidUseBlock;
}

public delegate void PlayerDelegate(IServerPlayer byPlayer);
public delegate void BlockPlacedDelegate(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack);
public delegate void BlockUsedDelegate(IServerPlayer byPlayer, BlockSelection blockSel);

public interface IServerNetworkAPI
{
    IServerNetworkChannel RegisterChannel(string channelName);
    void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null);
}

public interface IServerNetworkChannel
{
    IServerNetworkChannel RegisterMessageType<T>();
    void SendPacket<T>(T message, params IServerPlayer[] players);
}

public interface IServerPlayer : IPlayer
{
    string LanguageCode { get; }
    void SendIngameError(string code, string message = null, params object[] langparams);
}
