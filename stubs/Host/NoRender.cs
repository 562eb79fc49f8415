// Stand-in of the game's host, written for this mod: the client's renderer, tesselator, texture atlas,
// sounds and animations draw and play nothing. Meshes are empty; animations are plain on/off state.
using System;
using System.Collections.Generic;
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
    public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new MultiTextureMeshRef();
    public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName) { }
    public void GetOrLoadTexture(AssetLocation name, ref LoadedTexture intoTexture) { }
    public void GlDisableCullFace() { }
    public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ) => this;
    public float[] ModelMatrix { set { } }
    public float[] ViewMatrix { set { } }
    public float[] ProjectionMatrix { set { } }
    public void Uniform(string uniformName, float x, float y, float z) { }
    public void UniformMatrix(string uniformName, float[] matrix) { }

    public void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null) => modeldata = new MeshData(4, 6);
    public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata) => modeldata = new MeshData(4, 6);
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
    public void AddMeshData(MeshData data, int lodlevel = 1) { }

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
}
