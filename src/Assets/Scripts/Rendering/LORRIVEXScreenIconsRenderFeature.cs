/*
 * Draws one quad per creature instance with no mesh bound: six procedural vertices for each of
 * instanceCount instances, into the camera's active color and depth targets. The instance matrix
 * and info buffers and the edge offset are bound on the shared icon material at record time. A
 * static flag controls visibility, so ToggleVisibility affects every instance of this feature and
 * every camera.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace LORRIVEX
{
    /// <summary>
    /// Renderer feature drawing the screen icons over the creatures (one procedural quad per instance;
    /// the icon material reads each instance's matrix and icon index from the instance buffers).
    /// <see cref="ToggleVisibility"/> shows or hides all icons.
    /// </summary>
    public class LORRIVEXScreenIconsRenderFeature : ScriptableRendererFeature
    {
        [SerializeField] private Material iconMaterial;
        [SerializeField] private RenderPassEvent renderPassEvent = RenderPassEvent.AfterRenderingTransparents;
        [SerializeField] private float screenEdgeOffset = 24f;

        /// <summary>
        /// Because the flag is static, it is shared by every instance of this feature and is not
        /// reset when Create runs again.
        /// </summary>
        private static bool s_visible = true;
        private ScreenIconsPass pass;

        public static void ToggleVisibility()
        {
            s_visible = !s_visible;
        }

        public override void Create()
        {
            // A new pass is built from the current inspector values, so material and edge offset
            // changes apply after the next Create.
            pass = new ScreenIconsPass(iconMaterial, screenEdgeOffset) { renderPassEvent = renderPassEvent };
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            // When hidden, or when no material is assigned, the pass is not enqueued, so
            // RecordRenderGraph never runs with a null material.
            if (s_visible && pass != null && iconMaterial != null)
                renderer.EnqueuePass(pass);
        }

        private class ScreenIconsPass : ScriptableRenderPass
        {
            private readonly Material material;
            private readonly float screenEdgeOffset;

            public ScreenIconsPass(Material material, float screenEdgeOffset)
            {
                this.material = material;
                this.screenEdgeOffset = screenEdgeOffset;
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                LORRIVEX lorrivex = World.lorrivex;
                // With zero instances or a missing buffer there is nothing to bind or draw, so no
                // pass is added for this camera.
                if (World.isShuttingDown || lorrivex == null || lorrivex.instanceCount <= 0 ||
                    lorrivex.GetInstanceMatricesBuffer() == null || lorrivex.GetInstanceInfoBuffer() == null)
                    return;

                var resourceData = frameData.Get<UniversalResourceData>();
                // Without a valid color target there is nowhere to draw the icons.
                if (!resourceData.activeColorTexture.IsValid())
                    return;

                // The buffers are set on the Material object itself while recording, so every user
                // of this material sees the buffers that were current at the last recorded frame.
                material.SetBuffer(Constants.lorrivexInstanceMatricesID, lorrivex.GetInstanceMatricesBuffer());
                material.SetBuffer(Constants.lorrivexInstanceInfoID, lorrivex.GetInstanceInfoBuffer());
                material.SetFloat(Constants.screenEdgeOffsetID, screenEdgeOffset);

                using var builder = renderGraph.AddUnsafePass<PassData>("LORRIVEX Screen Icons", out var data);
                data.material = material;
                data.colorTarget = resourceData.activeColorTexture;
                data.depthTarget = resourceData.activeDepthTexture;
                // The count is captured at record time, so the draw matches the instance count of
                // the buffers bound above.
                data.instanceCount = lorrivex.instanceCount;

                // Color is read and written so the icons blend over the finished image. Depth is
                // declared too, because the render target call below binds it.
                builder.UseTexture(data.colorTarget, AccessFlags.ReadWrite);
                if (data.depthTarget.IsValid())
                    builder.UseTexture(data.depthTarget, AccessFlags.ReadWrite);
                builder.AllowPassCulling(false);
                builder.SetRenderFunc((PassData passData, UnsafeGraphContext context) =>
                {
                    // The unsafe pass binds no attachments on its own, so the targets have to be
                    // set explicitly before drawing.
                    context.cmd.SetRenderTarget(passData.colorTarget, passData.depthTarget);
                    // Six vertices form two triangles per instance. With no vertex buffer, the
                    // material's shader has to build the quad corners from the vertex and instance
                    // indices.
                    context.cmd.DrawProcedural(Matrix4x4.identity, passData.material, 0, MeshTopology.Triangles, 6, passData.instanceCount);
                });
            }

            private class PassData
            {
                public Material material;
                public TextureHandle colorTarget;
                public TextureHandle depthTarget;
                public int instanceCount;
            }
        }
    }
}
