// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
namespace Vintagestory.API.Client;

public interface ICoreClientAPI : Vintagestory.API.Common.ICoreAPI { }
public interface IClientPlayer : Vintagestory.API.Common.IPlayer { }
public interface IRenderer { }
public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }
public interface ITexPositionSource { }
public class TextureAtlasPosition { }
public interface ILoadedSound { }
public interface ITerrainMeshPool { }
public interface ITesselatorAPI { }
public interface ITextureAtlasAPI { }
public interface ITextureLocationDictionary { }
public class ItemRenderInfo { }
public class MeshData { }
public class MultiTextureMeshRef { }
public class WorldInteraction { }
public abstract class RichTextComponentBase { }
