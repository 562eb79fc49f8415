// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
// The client side of the network: interfaces for a host program to implement.
namespace Vintagestory.API.Client;

public interface IClientNetworkAPI
{
    IClientNetworkChannel RegisterChannel(string channelName);
}

public interface IClientNetworkChannel
{
    IClientNetworkChannel RegisterMessageType<T>();
    IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
}

public delegate void NetworkServerMessageHandler<T>(T packet);
