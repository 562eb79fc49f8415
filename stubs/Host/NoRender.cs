// Stand-in of the game's host, written for this mod: the client's renderer, tesselator, texture atlas,
// sounds and animations draw and play nothing; animations are plain on/off state. The art is a placeholder
// with no geometry: a shape's mesh holds one quad (four vertices at the origin) for each element whose faces
// are not blanked, a block's or item's mesh none. What the client is asked to draw is counted by block.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host;

public class NoRender : IRenderAPI, ITesselatorAPI, ITesselatorManager, ITextureAtlasAPI, ITerrainMeshPool, ILoadedSound,
    IStandardShaderProgram, IAnimationManager, IAnimator
{
    public FrustumCulling DefaultFrustumCuller { get; } = new FrustumCulling();
    public float[] CameraMatrixOriginf { get; } = new float[16];
    public float[] CurrentProjectionMatrix { get; } = new float[16];
    public float[] CurrentModelviewMatrix { get; } = new float[16];
    public IShaderProgram CurrentActiveShader => this;
    public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new CountedMeshRef { Vertices = data.VerticesCount };
    // A mesh drawn in the opaque stage counts for the block the shader was last prepared for in this renderer's call.
    public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName) { if (stage == EnumRenderStage.Opaque) into?.Add(((CountedMeshRef)mmr).Vertices); }
    public void GetOrLoadTexture(AssetLocation name, ref LoadedTexture intoTexture) { }
    public void GlDisableCullFace() { }
    public void GlEnableCullFace() { }
    public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ)
    {
        var pos = new BlockPos(posX, posY, posZ);
        into = Rendered.TryGetValue(pos, out var l) ? l : Rendered[pos] = new List<int>();
        return this;
    }
    public float[] ModelMatrix { set { } }
    public float[] ViewMatrix { set { } }
    public float[] ProjectionMatrix { set { } }
    public void Uniform(string uniformName, float x, float y, float z) { }
    public void UniformMatrix(string uniformName, float[] matrix) { }

    public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null) => modeldata = Quads(shapeBase.Elements);
    public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata) => modeldata = Quads(shape.Elements);
    static MeshData Quads(ShapeElement[] elements) { int n = 4 * CountShown(elements); return new MeshData(n, n) { VerticesCount = n }; }
    static int CountShown(ShapeElement[] els) => els?.Sum(e => (e.FacesResolved?.All(f => f == null) == true ? 0 : 1) + CountShown(e.Children)) ?? 0;
    public void TesselateItem(Item item, out MeshData modeldata, ITexPositionSource texSource) => modeldata = new MeshData(4, 6);
    public void TesselateBlock(Block block, out MeshData modeldata) => modeldata = new MeshData(4, 6);
    public ITexPositionSource GetTextureSource(Block block) => null;
    public Shape GetCachedShape(AssetLocation location) => null;

    public TextureAtlasPosition this[AssetLocation textureLocation] => UnknownTexturePosition;
    public Size2i Size { get; } = new Size2i(1024, 1024);
    public TextureAtlasPosition UnknownTexturePosition { get; } = new TextureAtlasPosition();
    public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateBitmapDelegate onCreate = null, float alphaTest = 0f)
    {
        textureSubId = 0; texPos = UnknownTexturePosition; return true;
    }
    public int GetRandomColor(TextureAtlasPosition texPos, int rndIndex) => 0;
    public void AddMeshData(MeshData data, int lodlevel = 1) => into.Add(data.VerticesCount);

    public bool IsDisposed { get; private set; }
    public bool IsPlaying { get; private set; }
    public bool HasStopped => !IsPlaying;
    public void Start() => IsPlaying = true;
    public void Stop() => IsPlaying = false;
    public void Dispose() { IsPlaying = false; IsDisposed = true; }
    public void SetVolume(float val) { }
    public void SetPosition(float x, float y, float z) { }
    public void FadeTo(float newVolume, float duration, Action<ILoadedSound> onFaded) => onFaded?.Invoke(this);
    public void FadeOut(float seconds, Action<ILoadedSound> onFadedOut) => onFadedOut?.Invoke(this);
    public void FadeOutAndStop(float seconds) => Stop();

    readonly Dictionary<string, RunningAnimation> animations = new();
    public IAnimator Animator => this;
    public bool StartAnimation(AnimationMetaData animdata) => true;
    public bool StartAnimation(string configCode)
    {
        var a = GetAnimationState(configCode);
        a.Active = a.Running = true;
        return true;
    }
    public void StopAnimation(string code) => GetAnimationState(code).Stop();
    public RunningAnimation GetAnimationState(string code) =>
        animations.TryGetValue(code, out var a) ? a : animations[code] = new RunningAnimation();

    // ---- the client's frame, at each time step: blocks marked for a redraw are tesselated (their block entity's
    // OnTesselation), each registered renderer is called for each stage it registered for, the held item is
    // prepared for the hand, and a player's body shape is tesselated when the player is first drawn.
    class CountedMeshRef : MultiTextureMeshRef { public int Vertices; }
    public readonly HashSet<BlockPos> Redraw = new();
    public readonly List<(IRenderer Renderer, EnumRenderStage Stage)> Renderers = new();
    // Vertex counts of the meshes drawn for a block: added at its last tesselation; drawn by renderers in the last frame.
    public readonly Dictionary<BlockPos, List<int>> Tesselated = new(), Rendered = new();
    public MultiTextureMeshRef Held;
    public readonly Dictionary<HostPlayer, Shape> BodyShapes = new();
    List<int> into;
    EnumRenderStage stage;

    public void Frame(ClientSide capi, float dt)
    {
        foreach (var pos in Redraw.ToList())
        {
            Redraw.Remove(pos);
            Tesselated.Remove(pos);
            if (capi.World_.GetBlockEntity(pos) is { } be) { into = Tesselated[pos] = new List<int>(); be.OnTesselation(this, this); }
        }
        Rendered.Clear();
        foreach (var (r, s) in Renderers.OrderBy(x => x.Stage).ThenBy(x => x.Renderer.RenderOrder).ToList())
        {
            (into, stage) = (null, s);
            r.OnRenderFrame(dt, s);
        }
        var slot = ((HostPlayer)capi.World_.Player).ActiveHotbarSlot;
        var info = new ItemRenderInfo();
        slot.Itemstack?.Collectible.OnBeforeRender(capi, slot.Itemstack, EnumItemRenderTarget.HandFp, ref info);
        Held = info.ModelRef;
        foreach (var p in capi.World_.Players.Where(p => !BodyShapes.ContainsKey(p)))
        {
            var body = capi.Loader.EntityShape(new AssetLocation("game:entities/humanoid/player.json"));
            Shape shape = Shape.TryGet(capi, body);
            bool cloned = false;
            string[] willDelete = null;
            foreach (var b in p.Entity.Behaviors) b.OnTesselation(ref shape, body?.ToString(), ref cloned, ref willDelete);
            BodyShapes[p] = shape;
        }
    }
}
