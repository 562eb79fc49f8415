/*
 * Draws a chopper's part meshes, each placed by the block-space animation matrix the block entity
 * supplies for its rule, plus the entity's bed and log meshes without animation. The opaque stage
 * fetches the matrix table once and passes it to the cut effects. The shadow stages redraw the
 * same meshes from that stored table, using a combined projection·modelview·model uniform. Mesh i
 * finds its matrix in the table through ruleIdx[i].
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking;

public class ChopperRenderer : IRenderer, IDisposable
{
    readonly ICoreClientAPI api;
    readonly BlockEntityChopper be;
    readonly BlockPos pos;
    readonly MultiTextureMeshRef[] meshes;
    readonly int[] ruleIdx;
    readonly bool hasMoverMesh;

    float[][] frameMats;

    public double RenderOrder => 0.5;
    public int RenderRange => 24;

    readonly Matrixf modelMat = new Matrixf();
    readonly Matrixf partMat = new Matrixf();
    readonly Matrixf shadowMvpMat = new Matrixf();

    /// <summary>
    /// Uploads each non-null part mesh; null entries stay null and are skipped when drawing.
    /// hasMoverMesh records whether any upload happened. meshes keeps the indexing of partMeshes,
    /// which ruleIdx must share.
    /// </summary>
    public ChopperRenderer(ICoreClientAPI capi, BlockEntityChopper be, MeshData[] partMeshes, int[] ruleIdx)
    {
        this.api = capi;
        this.be = be;
        this.pos = be.Pos;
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
        if (MachineRenderGate.NothingToDraw(hasMoverMesh, be.BedMeshRef != null || be.LogMeshRef != null)) return;
        if (stage == EnumRenderStage.Opaque) // one matrix build drives every stage; shadow re-reads the table
        {
            // This runs before the out-of-view check, so the animation and cut effects advance
            // every opaque frame even when the block is not drawn. Until the first opaque frame,
            // frameMats is null and every part is drawn on modelMat.
            frameMats = be.GetPartMatrices(deltaTime);
            be.UpdateCutEffects(frameMats);
        }
        if (MachineRenderGate.OutOfView(api, pos, stage)) return;
        float[][] mats = frameMats;
        IRenderAPI rapi = api.Render;
        Vec3d camPos = api.World.Player.Entity.CameraPos;

        // Every exit after this point re-enables face culling, and any new early return added
        // below must do the same.
        rapi.GlDisableCullFace(); // machine mesh winding isn't guaranteed consistent

        // Offset of the block from the camera, paired with the origin-based camera matrix set on
        // the shader below.
        modelMat.Identity().Translate((float)(pos.X - camPos.X), (float)(pos.Y - camPos.Y), (float)(pos.Z - camPos.Z));

        if (stage == EnumRenderStage.Opaque)
        {
            IStandardShaderProgram prog = rapi.PreparedStandardShader(pos.X, pos.Y, pos.Z);
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;

            for (int i = 0; i < meshes.Length; i++)
            {
                MultiTextureMeshRef m = meshes[i];
                if (m == null) continue;
                prog.ModelMatrix = PartModel(mats, ruleIdx[i]);
                rapi.RenderMultiTextureMesh(m, "tex");
            }

            MultiTextureMeshRef bed = be.BedMeshRef;
            MultiTextureMeshRef log = be.LogMeshRef;
            if (bed != null || log != null)
            {
                prog.ModelMatrix = modelMat.Values;
                if (bed != null) rapi.RenderMultiTextureMesh(bed, "tex");
                if (log != null) rapi.RenderMultiTextureMesh(log, "tex");
            }

            prog.Stop();
            rapi.GlEnableCullFace();
            return;
        }

        // shadow pass: per-part origin transforms, so the shader uses "mvpMatrix"+"origin" not modelViewMatrix
        for (int i = 0; i < meshes.Length; i++)
        {
            MultiTextureMeshRef m = meshes[i];
            if (m == null) continue;
            // shadowMvpMat and partMat are both reset by Set on each iteration, so no product
            // carries over from one part to the next.
            shadowMvpMat.Set(rapi.CurrentProjectionMatrix).Mul(rapi.CurrentModelviewMatrix).Mul(PartModel(mats, ruleIdx[i]));
            rapi.CurrentActiveShader.UniformMatrix("mvpMatrix", shadowMvpMat.Values);
            rapi.CurrentActiveShader.Uniform("origin", 0f, 0f, 0f);
            rapi.RenderMultiTextureMesh(m, "tex2d");
        }

        MultiTextureMeshRef bedSh = be.BedMeshRef;
        MultiTextureMeshRef logSh = be.LogMeshRef;
        if (bedSh != null || logSh != null)
        {
            shadowMvpMat.Set(rapi.CurrentProjectionMatrix).Mul(rapi.CurrentModelviewMatrix).Mul(modelMat.Values);
            rapi.CurrentActiveShader.UniformMatrix("mvpMatrix", shadowMvpMat.Values);
            rapi.CurrentActiveShader.Uniform("origin", 0f, 0f, 0f);
            if (bedSh != null) rapi.RenderMultiTextureMesh(bedSh, "tex2d");
            if (logSh != null) rapi.RenderMultiTextureMesh(logSh, "tex2d");
        }
        rapi.GlEnableCullFace();
    }

    // mats are per-rule-index (renderer.ruleIdx order), shared by main + shadow passes; a missing matrix
    // keeps the part on the prepared model matrix
    float[] PartModel(float[][] mats, int ruleIndex)
    {
        float[] m = mats != null && ruleIndex >= 0 && ruleIndex < mats.Length ? mats[ruleIndex] : null;
        if (m == null) return modelMat.Values;
        // Gives modelMat·anim, so the animation acts in block space before the camera-relative
        // offset. The result is partMat's buffer, valid only until the next call, and both passes
        // upload it at once.
        return partMat.Set(modelMat.Values).Mul(m).Values;
    }

    /// <summary>
    /// Unregisters the three stages this renderer draws in and frees only the uploaded part meshes;
    /// the bed and log meshes read from the block entity are not disposed here.
    /// </summary>
    public void Dispose()
    {
        api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        api.Event.UnregisterRenderer(this, EnumRenderStage.ShadowFar);
        api.Event.UnregisterRenderer(this, EnumRenderStage.ShadowNear);

        for (int i = 0; i < meshes.Length; i++)
        {
            meshes[i]?.Dispose();
        }
    }
}
