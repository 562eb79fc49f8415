// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
namespace Vintagestory.API.Common;

public interface ICoreAPI { }
public interface IWorldAccessor { }
public interface IBlockAccessor { }
public interface IPlayer { }
public interface ILogger { }
public abstract class ModSystem
{
    public virtual double ExecuteOrder() => 0.1;
    public virtual bool ShouldLoad(EnumAppSide forSide) => true;
    public virtual void StartPre(ICoreAPI api) { }
    public virtual void Start(ICoreAPI api) { }
    public virtual void AssetsLoaded(ICoreAPI api) { }
    public virtual void AssetsFinalize(ICoreAPI api) { }
    public virtual void StartServerSide(Vintagestory.API.Server.ICoreServerAPI api) { }
    public virtual void StartClientSide(Vintagestory.API.Client.ICoreClientAPI api) { }
    public virtual void Dispose() { }
}
public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
public class BlockSelection { }
public class EntitySelection { }
public class EntityAgent : Vintagestory.API.Common.Entities.Entity { }
public delegate bool ActionConsumable<T>(T t1);
