// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// Interfaces only: a host program implements the server api, its network and its players.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Server;

public interface ICoreServerAPI : ICoreAPI
{
    IServerNetworkAPI Network { get; }
}

public interface IServerNetworkAPI
{
    void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null);
}

public interface IServerPlayer : IPlayer
{
    string LanguageCode { get; }
    void SendIngameError(string code, string message = null, params object[] langparams);
}
