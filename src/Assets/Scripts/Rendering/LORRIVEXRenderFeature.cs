/*
 * Adds one render graph pass per camera that runs the creature renderer and then the terrain
 * renderer. Both get the same occlusion depth handle and size, or an invalid handle with a zero
 * size when the depth occlusion feature did not run for this camera. Values are captured into
 * PassData while recording, and the World singletons are looked up again when the pass executes.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace LORRIVEX
{
    /// <summary>
    /// Renderer feature drawing the creatures (<see cref="LORRIVEX.RenderForCamera"/>) and the instanced terrain
    /// meshes (<see cref="HeightfieldMeshes.RenderForCamera"/>) of each camera, culled with the occlusion depth
    /// that <see cref="DepthOcclusionRenderFeature"/> published for that camera. List it after the depth occlusion feature.
    /// </summary>
    public class LORRIVEXRenderFeature : ScriptableRendererFeature
    {
        [SerializeField] private RenderPassEvent renderPassEvent = RenderPassEvent.AfterRenderingOpaques;

        private LORRIVEXPass pass;

        public override void Create()
        {
            // The pass event is read from the serialized field only here, so an inspector change
            // takes effect the next time Create runs.
            pass = new LORRIVEXPass { renderPassEvent = renderPassEvent };
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            if (pass != null)
                renderer.EnqueuePass(pass);
        }

        private class LORRIVEXPass : ScriptableRenderPass
        {
            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                var camera = frameData.Get<UniversalCameraData>().camera;
                // The pass is skipped only when both renderers are missing; if one exists, its
                // null-conditional call below still runs while the other's is skipped.
                if (World.isShuttingDown || camera == null || (World.lorrivex == null && World.heightfieldMeshes == null))
                    return;

                // The occlusion depth only belongs to this camera if the depth occlusion pass ran for it.
                bool hasDepth = DepthOcclusionRenderFeature.CurrentCamera == camera;

                using var builder = renderGraph.AddUnsafePass<PassData>("LORRIVEX Instances", out var data);
                data.camera = camera;
                // When the camera does not match, the handle stays default (invalid) and width and
                // height stay zero, so neither renderer receives another camera's depth.
                data.depthTexture = hasDepth ? DepthOcclusionRenderFeature.CurrentDepthTexture : default;
                data.width = hasDepth ? DepthOcclusionRenderFeature.CurrentWidth : 0;
                data.height = hasDepth ? DepthOcclusionRenderFeature.CurrentHeight : 0;
                data.projectionFlipped = hasDepth && DepthOcclusionRenderFeature.CurrentProjectionFlipped;

                // Declaring the depth texture as a read lets render graph order this pass after
                // the pass that wrote it; an invalid handle cannot be declared, so it is guarded.
                if (data.depthTexture.IsValid())
                    builder.UseTexture(data.depthTexture, AccessFlags.Read);
                builder.AllowGlobalStateModification(true);
                // The pass declares no written resource, so without this line render graph could
                // cull it and nothing would be drawn.
                builder.AllowPassCulling(false);
                builder.SetRenderFunc((PassData passData, UnsafeGraphContext context) =>
                {
                    // The callback reads only passData and looks up World.lorrivex and
                    // World.heightfieldMeshes when it runs, which is later than recording.
                    World.lorrivex?.RenderForCamera(context.cmd, passData.camera, passData.depthTexture,
                        passData.width, passData.height, passData.projectionFlipped);
                    World.heightfieldMeshes?.RenderForCamera(context.cmd, passData.camera, passData.depthTexture,
                        passData.width, passData.height, passData.projectionFlipped);
                });
            }

            private class PassData
            {
                public Camera camera;
                public TextureHandle depthTexture;
                public int width;
                public int height;
                public bool projectionFlipped;
            }
        }
    }
}
