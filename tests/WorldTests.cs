using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LORRIVEX.Example;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;

namespace LORRIVEX.Tests
{
    public class AnimationSoundAndChunkTests : SceneInternalsTest
    {
        private static Handle FirstOf(Template template, out ushort physical)
        {
            physical = (ushort)World.lorrivex.GetTemplateEntries()[World.lorrivex.GetTemplateIndex(template)].startIndex;
            return World.lorrivex.GetHandle(physical);
        }

        private static uint[] Data(ComputeBuffer buffer, int count)
        {
            var data = new uint[count];
            buffer.GetData(data);
            return data;
        }

        [Fact]
        public void AnimationSpeechAndSound()
        {
            Scene.Build();
            Frames(3);
            Handle child = FirstOf(Scene.ChildTemplate, out ushort physical);

            World.lorrivexAnimationManager.PlayAnimations(new[] { child }, AnimationEnum.WANT);
            var animation = Field<ComputeShader>(World.lorrivexAnimationManager, "updateAnimFramesShader");
            int kernel = Field<int>(World.lorrivexAnimationManager, "setAnimationKernel");
            Assert.Equal(1, animation.GetValue(Shader.PropertyToID("_SetAnimationCommandCount")));
            Assert.Equal(physical, Data((ComputeBuffer)animation.GetValue(kernel, Constants.lorrivexSetAnimationCommandsID), 1)[0]);

            var head = new Vector3(3f, 2f, 5f);
            World.speechManager.PlaySpeech(head, AudioGroupEnum.IDLE, physical);
            AudioClip voice = Scene.ChildTemplate.GetAudioGroup(AudioGroupEnum.IDLE).clips[0];
            Assert.Contains(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), s => s.clip == voice && s.isPlaying && s.transform.position == head);

            Frames(1);
            var speech = Field<ComputeShader>(World.speechManager, "processSpeechShader");
            Assert.Equal(1, speech.GetValue(Shader.PropertyToID("_SpeechEntryCount")));
            var entry = Data((ComputeBuffer)speech.GetValue(Field<int>(World.speechManager, "_processSpeechKernel"), Constants.processSpeechBufferID), 3);
            Assert.Equal(physical | (5u << 16), entry[2]); // the speaker and the voice's phoneme rate
            Assert.Equal(2u << 16, entry[1] & 0xffff0000u); // two phonemes
        }

        private static LORRIVEXChunkManager ChunksSpawningOneClusterEach()
        {
            Scene.Build();
            var chunks = Scene.Get<LORRIVEXChunkManager>();
            chunks.templateSpawnInfos[0].minSpawnClusters = 1;
            Frames(3);
            return chunks;
        }

        private static List<uint[]> RestoreCommands(LORRIVEXChunkManager chunks)
        {
            var shader = Field<ComputeShader>(chunks, "chunkCullComputeShader");
            int count = (int)shader.GetValue(Shader.PropertyToID("_RestoreCount"));
            uint[] data = Data(Field<ComputeBuffer>(chunks, "restoreCommandsBuffer"), count * 4);
            return Enumerable.Range(0, count).Select(i => data[(i * 4)..(i * 4 + 4)]).ToList();
        }

        [Fact]
        public void CreatureChunks()
        {
            LORRIVEXChunkManager chunks = ChunksSpawningOneClusterEach();
            int wolves = World.lorrivex.GetTemplateEntries()[World.lorrivex.GetTemplateIndex(Scene.WolfTemplate)].count;
            var visited = Enumerable.Range(0, LORRIVEXChunkManager.ChunkCount).Where(i => chunks.ChunkRuntimeInfos[i].lastDayVisited == World.dayManager.Day).ToList();
            Assert.NotEmpty(visited);
            Assert.All(visited, i => Assert.Equal(5, chunks.ChunkRuntimeInfos[i].templateCounts[0]));
            Assert.Equal(5 * visited.Count, wolves);

            List<uint[]> commands = RestoreCommands(chunks);
            Assert.Equal(wolves, commands.Count);
            foreach (uint[] command in commands)
            {
                int chunkX = (int)((command[1] >> 22) & 31) + LORRIVEXChunkManager.MinChunkCoordinate;
                int chunkZ = (int)((command[1] >> 27) & 31) + LORRIVEXChunkManager.MinChunkCoordinate;
                Vector3Int cell = Cell.Unpack(command[2]);
                Assert.Equal(chunkX, Mathf.FloorToInt(cell.x / (float)LORRIVEXChunkManager.ChunkSize));
                Assert.Equal(chunkZ, Mathf.FloorToInt(cell.z / (float)LORRIVEXChunkManager.ChunkSize));
                Assert.Equal((int)Scene.GroundHeight, cell.y);
            }
        }

        [Fact]
        public void CulledCreaturesOfHiddenChunksAreCachedAndRestored()
        {
            LORRIVEXChunkManager chunks = ChunksSpawningOneClusterEach();
            int wolfTemplate = World.lorrivex.GetTemplateIndex(Scene.WolfTemplate);
            Handle wolf = FirstOf(Scene.WolfTemplate, out _);
            Handle visibleWolf = World.lorrivex.GetHandle((ushort)(World.lorrivex.GetTemplateEntries()[wolfTemplate].startIndex + 1));
            int wolves = World.lorrivex.GetTemplateEntries()[wolfTemplate].count;
            int managed = chunks.ChunkRuntimeInfos.Sum(c => c.templateCounts[0]);
            var hidden = new Vector2Int(5, 5);
            uint cell = Cell.Pack(new Vector3Int(650, 1, 660));
            MethodInfo pack = typeof(LORRIVEXChunkManager).GetMethod("PackMetadata", BindingFlags.NonPublic | BindingFlags.Static);
            uint Meta(Handle h, Vector2Int chunk) => (uint)pack.Invoke(null, new object[] { h.stableIndex, wolfTemplate, chunk });

            // The cull kernel's part: the wolf stands in a hidden chunk, the other in the visible camera chunk.
            chunks.CullOutOfView();
            Frames(1);
            Field<ComputeBuffer>(chunks, "cullCountBuffer").SetData(new uint[] { 2 });
            Field<ComputeBuffer>(chunks, "cullResultsBuffer").SetData(new[] { Meta(wolf, hidden), cell, 0x3f000000u, Meta(visibleWolf, Vector2Int.zero), cell, 0u });
            Frames(2);
            Assert.Equal(1, chunks.GetCachedInstanceCount(hidden));
            Assert.Equal(0, chunks.GetCachedInstanceCount(Vector2Int.zero));
            Assert.False(World.lorrivex.IsHandleValid(wolf));
            Assert.True(World.lorrivex.IsHandleValid(visibleWolf));
            Assert.Equal(wolves - 1, World.lorrivex.GetTemplateEntries()[wolfTemplate].count);
            Assert.Equal(managed, chunks.ChunkRuntimeInfos.Sum(c => c.templateCounts[0]));

            chunks.RestoreChunk(hidden);
            Frames(2);
            Assert.Equal(0, chunks.GetCachedInstanceCount(hidden));
            Assert.Equal(wolves, World.lorrivex.GetTemplateEntries()[wolfTemplate].count);
            uint[] restored = Assert.Single(RestoreCommands(chunks));
            Assert.Equal(new[] { cell, 0x3f000000u }, restored[2..]);
        }
    }

    public class PhysicsTests : SceneInternalsTest
    {
        [Fact]
        public void PhysicsItems()
        {
            Scene.Build();
            Frames(1);
            int box = World.box3DManager.CreateStaticBox(new Vector3(20f, 2f, 20f), Quaternion.identity, new Vector3(2f, 2f, 2f), CPUCollisionType.DEFAULT);
            var crate = new GameObject("Crate");
            crate.transform.position = new Vector3(20f, 8f, 20f);
            RigidTransform rigid = crate.AddComponent<RigidTransform>();
            Frames(120);
            Assert.InRange(rigid.transform.position.y, 3.45f, 3.55f); // a unit crate on the box's top at 3
            Assert.InRange(rigid.LinearVelocity.magnitude, 0f, 0.01f);

            Assert.True(World.Raycast(new Vector3(20f, 10f, 20f), Vector3.down, 20f, out World.HitInfo onCrate));
            Assert.Equal(rigid.id, onCrate.rigidId);
            Assert.True(World.Raycast(new Vector3(20.8f, 10f, 20f), Vector3.down, 20f, out World.HitInfo onBox));
            Assert.Equal(box, onBox.boxId);
            Assert.Equal(3f, onBox.point.y, 3);
            Assert.True(World.Raycast(new Vector3(30f, 10f, 30f), Vector3.down, 20f, out World.HitInfo onGround));
            Assert.Null(onGround.boxId);
            Assert.Equal(Scene.GroundHeight, onGround.point.y, 2);
        }

        [Fact]
        public void StaticBoxesAnswerRaysAndOverlapsOnlyForMasksThatIncludeTheirType()
        {
            Scene.Build();
            Box3DManager boxes = World.box3DManager;
            var station = new LORRIVEXStation(new Vector3(40f, 2f, 40f), Quaternion.identity, Scene.Bed.stationTemplate);
            int box = boxes.CreateStaticBox(new Vector3(40f, 2f, 40f), Quaternion.identity, new Vector3(2f, 2f, 2f), CPUCollisionType.LORRIVEX_STATION, station);
            var origin = new Vector3(40.5f, 10f, 40f);
            var down = new Vector3(0f, -10f, 0f);

            Assert.True(boxes.TryRaycast(origin, down, CPUCollisionMask.LORRIVEX_STATION, out Box3DManager.Hit hit));
            Assert.Equal((box, (object)station), (hit.boxId, hit.entity));
            Assert.Equal(3f, hit.point.y, 3);
            Assert.Equal(Vector3.up, hit.normal);
            Assert.Equal(0.7f, hit.fraction, 3);
            Assert.False(boxes.TryRaycast(origin, down, CPUCollisionMask.DEFAULT, out _));

            var hits = new List<Box3DManager.Hit>();
            boxes.RaycastAll(origin, down, CPUCollisionMask.LORRIVEX_STATION, hits);
            Assert.Equal(box, Assert.Single(hits).boxId);
            boxes.RaycastAll(origin, down, CPUCollisionMask.DEFAULT | CPUCollisionMask.GHOST_BUILD_PART, hits);
            Assert.Empty(hits);

            var found = new List<LORRIVEXStation>();
            boxes.SphereOverlapEntities(new Vector3(42f, 2f, 40f), 1.5f, CPUCollisionMask.LORRIVEX_STATION, found);
            Assert.Same(station, Assert.Single(found));
            boxes.SphereOverlapEntities(new Vector3(42f, 2f, 40f), 1.5f, CPUCollisionMask.DEFAULT, found);
            Assert.Empty(found);
            boxes.SphereOverlapEntities(new Vector3(44f, 2f, 40f), 1.5f, CPUCollisionMask.LORRIVEX_STATION, found);
            Assert.Empty(found);

            Assert.Equal(-1, boxes.CreateStaticBox(Vector3.zero, Quaternion.identity, Vector3.one, CPUCollisionType.LORRIVEX_STATION));
            boxes.RemoveBox(box);
            Assert.False(boxes.TryRaycast(origin, down, CPUCollisionMask.LORRIVEX_STATION, out _));
        }
    }

    public class DrawingTests : SceneInternalsTest
    {
        private readonly List<string> errors = new List<string>();

        private void OnLog(string message, string stack, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error) errors.Add(message);
        }

        public override void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            base.Dispose();
        }

        [Fact]
        public void Drawing()
        {
            Application.logMessageReceived += OnLog;
            Scene.Build();
            Mesh floor = Scene.BuildParts[0].meshMaterials[0].mesh;
            floor.vertices = new[] { Vector3.zero, Vector3.forward, new Vector3(1f, 0f, 1f), Vector3.right };
            floor.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            floor.uv = new[] { Vector2.zero, new Vector2(0f, 1f), Vector2.one, new Vector2(1f, 0f) };
            floor.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            Frames(2);
            World.buildPartManager.CreateBuildPart(0, new Vector3Int(0, 1, 6), BuildPart.Rotation.R_0);
            Frames(3);
            Assert.Empty(errors);

            var parts = Field<Material>(World.staticRenderer, "renderMaterial");
            var indices = new int[6];
            ((GpuBufferStorage)parts.GetValue(Constants.trianglesID)).GetData(indices);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, indices);
            var vertices = new PackedVertex[4];
            ((GpuBufferStorage)parts.GetValue(Constants.verticesID)).GetData(vertices);
            Assert.Equal(new Vector3(1f, 1f, 7f), vertices[2].position); // the part's corner in the world

            var trees = Field<ComputeShader>(World.heightfieldMeshes, "generateComputeShader");
            int newChunks = (int)trees.GetValue(Shader.PropertyToID("_NewChunkCount"));
            var added = new Vector3Int[newChunks];
            ((ComputeBuffer)trees.GetValue(Field<int>(World.heightfieldMeshes, "kGenerate"), Constants.newChunksID)).GetData(added);
            Assert.Contains(added, c => c.x == 0 && c.y == 0);
            Frames(60);
            foreach (object kind in Field<System.Collections.IList>(World.heightfieldMeshes, "instances"))
                Assert.Empty(Field<List<Vector3Int>>(kind, "pendingAdds")); // every tree kind takes its chunks

            Assert.Equal(0.1f, Shader.GetGlobalValue(Constants.globalWindStrength1ID));
            Assert.Same(Scene.Camera, DepthOcclusionRenderFeature.CurrentCamera);
            Assert.Equal((480, 270), (DepthOcclusionRenderFeature.CurrentWidth, DepthOcclusionRenderFeature.CurrentHeight));
            var depth = ((UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline).rendererFeatures.OfType<DepthOcclusionRenderFeature>().Single();
            ComputeShader occlusion = Field<DepthOcclusionRenderFeature.Settings>(depth, "settings").depthOcclusionCompute;
            Assert.Equal(new Vector4(480, 270, 1f / 480, 1f / 270), occlusion.GetValue(Shader.PropertyToID("_DilatedDepthSize")));
        }
    }
}
