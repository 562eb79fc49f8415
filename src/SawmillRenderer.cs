using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ImmersiveWoodworking;

/// <summary>
/// Renders the sawmill's moving parts and the log on its animated support. Each shape
/// element is drawn under its animation rule's matrix, in the opaque and shadow passes.
/// </summary>
public class SawmillRenderer : IRenderer, IDisposable
{
    readonly ICoreClientAPI api;
    readonly BlockEntitySawmill be;
    readonly BlockPos pos;
    // One GPU mesh per shape element; element i moves per its rule, or stays fixed when none applies.
    readonly MultiTextureMeshRef[] meshes;
    readonly int[] ruleIdx;               // per element, animation Rule index or -1 for fixed
    readonly bool hasMoverMesh;           // any part mesh uploaded
    float[][] frameMats;                  // per-rule matrices this frame
    readonly Matrixf modelMat = new Matrixf(), partMat = new Matrixf(), shadowMvpMat = new Matrixf();

    public double RenderOrder => 0.5;
    public int RenderRange => 24;

    public SawmillRenderer(ICoreClientAPI capi, BlockEntitySawmill be, MeshData[] partMeshes, int[] ruleIdx)
    {
        api = capi;
        this.be = be;
        pos = be.Pos;
        this.ruleIdx = ruleIdx;
        meshes = new MultiTextureMeshRef[partMeshes.Length];
        for (int i = 0; i < partMeshes.Length; i++)
        {
            meshes[i] = partMeshes[i] == null ? null : capi.Render.UploadMultiTextureMesh(partMeshes[i]);
            if (meshes[i] != null) hasMoverMesh = true;
        }
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // Both pieces can be absent at once. The Opaque-only updates below are skipped too, so the
        // feed, audio and log mesh only advance while something is drawable.
        if (MachineRenderGate.NothingToDraw(hasMoverMesh, be.HasLogMesh)) return;   // nothing animating/displayed: skip the frame entirely

        // The shadow stages call this again in the same frame. Advancing here alone keeps the feed
        // from moving once per pass.
        if (stage == EnumRenderStage.Opaque)    // once per frame, not per shadow cascade
        {
            // Advance the feed before the matrices and the audio, which read it.
            be.AdvanceClientFeed(deltaTime);
            // The shadow passes reuse this array, so both passes pose the parts identically within
            // a frame.
            frameMats = be.GetPartMatrices(deltaTime);
            be.UpdateMotionAudio(frameMats);
            // This runs before the view check, so the log mesh is rebuilt or dropped even when the
            // sawmill is off screen.
            be.SyncLogMesh();                    // log (re)build / drop catch-up
        }
        // The updates above already ran, so culling here only skips drawing.
        if (MachineRenderGate.OutOfView(api, pos, stage)) return;

        var rapi = api.Render;
        // This can be null if a shadow pass comes before any Opaque pass. PartModel then falls
        // back to the unanimated block matrix.
        float[][] mats = frameMats;     // set in the Opaque step; null until the first one
        Vec3d camPos = api.World.Player.Entity.CameraPos;
        // Parts are drawn double-sided, so culling stays off for every part and for the log.
        rapi.GlDisableCullFace();
        // This is camera-relative, so the translation stays small and float precision holds far
        // from the world origin.
        modelMat.Identity().Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z);

        if (stage == EnumRenderStage.Opaque)
        {
            var prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z);
            prog.ViewMatrix = rapi.CameraMatrixOriginf; prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;
            for (int i = 0; i < meshes.Length; i++)
            {
                var m = meshes[i];
                if (m == null) continue;    // part not uploaded
                // An element with rule index -1 gets the plain block matrix, so it stays fixed.
                prog.ModelMatrix = PartModel(mats, ruleIdx[i]);
                rapi.RenderMultiTextureMesh(m, "tex");
            }

            // Log on its animated support, in the same model space as the moving parts.
            var lm = be.LogMeshRef;
            if (lm != null)
            {
                // The log uses the same rule table as the parts, so it moves with its support.
                prog.ModelMatrix = PartModel(mats, be.LogRuleIndex);
                rapi.RenderMultiTextureMesh(lm, "tex");
            }
            prog.Stop();
        }
        else
        {
            // Shadow cascade pass: explicit MVP (static blocks/entities do the same).
            for (int i = 0; i < meshes.Length; i++)
            {
                var m = meshes[i];
                if (m == null) continue;
                // The shadow shader takes a full MVP rather than separate matrices. It is rebuilt
                // per mesh because each part has its own model matrix.
                shadowMvpMat.Set(rapi.CurrentProjectionMatrix).Mul(rapi.CurrentModelviewMatrix).Mul(PartModel(mats, ruleIdx[i]));
                rapi.CurrentActiveShader.UniformMatrix("mvpMatrix", shadowMvpMat.Values);
                // The MVP already holds the block offset, so origin must stay zero or the shadow
                // would be shifted twice.
                rapi.CurrentActiveShader.Uniform("origin", 0f, 0f, 0f);
                rapi.RenderMultiTextureMesh(m, "tex2d");
            }

            var lm = be.LogMeshRef;
            if (lm != null)
            {
                shadowMvpMat.Set(rapi.CurrentProjectionMatrix).Mul(rapi.CurrentModelviewMatrix).Mul(PartModel(mats, be.LogRuleIndex));
                rapi.CurrentActiveShader.UniformMatrix("mvpMatrix", shadowMvpMat.Values);
                rapi.CurrentActiveShader.Uniform("origin", 0f, 0f, 0f);
                rapi.RenderMultiTextureMesh(lm, "tex2d");
            }
        }
        rapi.GlEnableCullFace();
    }

    // Rule matrix applied over the block transform; with no matrix for the rule
    // the block matrix is used as-is.
    float[] PartModel(float[][] mats, int ruleIndex)
    {
        // An out-of-range or negative rule index, or a null matrix, gives the block matrix rather
        // than throwing.
        var m = (mats != null && ruleIndex >= 0 && ruleIndex < mats.Length) ? mats[ruleIndex] : null;
        if (m == null) return modelMat.Values;
        // partMat is reused, so the returned array is valid only until the next PartModel call.
        partMat.Set(modelMat.Values).Mul(m);
        return partMat.Values;
    }

    public void Dispose()
    {
        // Unregistration covers each stage the renderer can be called in, so no callback reaches
        // disposed meshes.
        api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        api.Event.UnregisterRenderer(this, EnumRenderStage.ShadowFar);
        api.Event.UnregisterRenderer(this, EnumRenderStage.ShadowNear);
        // Meshes never uploaded are null and are skipped.
        for (int i = 0; i < meshes.Length; i++) meshes[i]?.Dispose();
    }
}
