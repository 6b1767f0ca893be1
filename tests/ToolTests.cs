using System;
using System.Collections.Generic;
using System.Reflection;
using LORRIVEX.Example;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LORRIVEX.Tests
{
    /// <summary>The example's scene, started and ready for the player's input: the tutorial question answered, cursor locked.</summary>
    public abstract class ToolSceneTest : EngineTest
    {
        protected ToolSceneTest()
        {
            Scene.Build();
            Frames(2);
            World.promptUI.Consent(false);
            Frames(40); // the view settles on the possessed creature
        }

        protected static void Press(Key key)
        {
            Keyboard.current.SetKey(key, true);
            Frames(1);
            Keyboard.current.SetKey(key, false);
            Frames(1);
        }

        protected static void Hold(int button, int frames)
        {
            Mouse.current.SetButton(button, true);
            Frames(frames);
            Mouse.current.SetButton(button, false);
            Frames(1);
        }

        /// <summary>Turns the view to the target by mouse movement (0.1 degrees per unit).</summary>
        protected static void LookAt(Vector3 target)
        {
            Transform view = Scene.Camera.transform;
            Vector3 d = target - view.position;
            float yaw = MathF.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float pitch = -MathF.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            static float Turn(float from, float to) => ((to - from) % 360f + 540f) % 360f - 180f;
            Look(Turn(view.eulerAngles.y, yaw) * 10f, -Turn(view.eulerAngles.x, pitch) * 10f);
        }

        /// <summary>Plays the heightfield's mesh query kernel for one frame: the pending query finds one tree at root.</summary>
        protected static void TreeFrame(Vector3 root)
        {
            Heightfield hf = World.heightfield;
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            var candidates = (ComputeBuffer)typeof(Heightfield).GetField("heightfieldMeshQueryCandidatesBuffer", Private).GetValue(hf);
            var count = (ComputeBuffer)typeof(Heightfield).GetField("heightfieldMeshQueryCountBuffer", Private).GetValue(hf);
            candidates?.SetData(new[] { new Heightfield.HeightfieldMeshCollisionInstanceGPU { rootPos = root, templateIndex = 0 } });
            count?.SetData(new[] { 1u });
            Frames(1);
        }

        protected static void Look(float dx, float dy)
        {
            Mouse.current.AddDelta(new Vector2(dx, dy));
            Frames(2);
        }
    }

    public class ToolTests : ToolSceneTest
    {
        private static readonly Vector3 TreeRoot = new Vector3(0.5f, Scene.GroundHeight, 1.2f);

        // Holds the axe on the tree in view for the given frames; returns the frame the tree fell in, or -1.
        private static int ChopFrames(int frames)
        {
            int fell = -1, frame = 0;
            Action chopped = () => fell = frame;
            var axe = Scene.Get<AxeTool>();
            axe.onTreeChopped += chopped;
            Mouse.current.SetButton(0, true);
            for (frame = 1; frame <= frames; frame++)
                TreeFrame(TreeRoot);
            Mouse.current.SetButton(0, false);
            Frames(1);
            axe.onTreeChopped -= chopped;
            return fell;
        }

        // A shovel click; the terrain edit lands, and the tree query for the new view (if it moved) returns.
        private static void Shovel(int button)
        {
            Hold(button, 1);
            Frames(4);
        }

        [Fact]
        public void ChopATree()
        {
            for (int i = 0; i < 4; i++) TreeFrame(TreeRoot);
            int rigids = World.rigidTransformManager.Count;
            var cleared = new List<int2>();
            World.heightfield.OnEffectsTexturePixelChange += p => cleared.Add(p);

            Assert.InRange(ChopFrames(120), 80, 110); // three 0.2 s swings, two 0.4 s wind-ups between them
            Assert.Equal(rigids + 1, World.rigidTransformManager.Count);
            Assert.True(World.rigidTransformManager.TryGetManagedRigid(rigids, out RigidTransform log));
            Assert.Equal((TreeRoot.x, TreeRoot.z), (log.position.x, log.position.z)); // dropped above the root, falling since
            Frames(1);
            Assert.Contains(new int2(0, 1), cleared);
        }

        [Fact]
        public void HitWithTheWeapon()
        {
            Press(Key.Digit4);
            RigidTransform log = World.rigidTransformManager.Spawn(Scene.Tree.onChopped[0].prefab, new Vector3(0f, 1.7f, 1.5f), Quaternion.identity);
            log.SetFrozen(true);
            var renderer = new GameObject("LogMesh").AddComponent<MeshRenderer>();
            renderer.transform.SetParent(log.transform, false);
            var block = new MaterialPropertyBlock();
            Color Outline()
            {
                renderer.GetPropertyBlock(block);
                return block.GetColor("_OutlineColor");
            }

            Frames(2);
            Assert.Equal(new Color(1f, 0.6f, 0f, 1f), Outline());

            Hold(0, 1);
            var effect = Assert.Single(UnityEngine.Object.FindObjectsByType<UnityEngine.VFX.VisualEffect>(FindObjectsSortMode.None));
            Assert.Equal(1, effect.aliveParticleCount);
            // At the hit on the log's near face (a unit box), facing back along its normal.
            Assert.Equal(log.position.z - 0.5f, effect.transform.position.z, 3);
            Assert.Equal(Vector3.back, effect.transform.forward);

            Look(0f, -600f);
            Assert.Equal(Color.clear, Outline());
        }

        [Fact]
        public void DigAndDumpSoil()
        {
            Press(Key.Digit2);
            Look(30f, -450f); // a little off the cell edge the view starts on
            var shovel = Scene.Get<ShovelTool>();
            int dirt = 0;
            shovel.onDirtCountChange += count => dirt = count;
            var edits = new List<(int2 corner, byte raw)>();
            World.heightfield.OnHeightfieldPointModified += (corner, raw) => edits.Add((corner, raw));
            byte ground = Heightfield.WorldHeightToRawHeight(Scene.GroundHeight);

            Shovel(0);
            var (dug, raw) = Assert.Single(edits);
            Assert.Equal(ground - 1, raw);
            Assert.Equal(raw, World.heightfield.GetRawHeight(dug.x, dug.y));
            Assert.Equal(1, dirt);

            Shovel(1); // the soil goes back where it came from
            Assert.Equal((dug, ground), edits[1]);
            Assert.Equal(ground, World.heightfield.GetRawHeight(dug.x, dug.y));
            Assert.Equal(0, dirt);
        }

        [Fact]
        public void AChopNeedsThreeUninterruptedSwings()
        {
            for (int i = 0; i < 4; i++) TreeFrame(TreeRoot);
            Assert.Equal(-1, ChopFrames(60)); // released during the second swing
            Assert.Equal(0, World.rigidTransformManager.Count);

            Assert.InRange(ChopFrames(120), 80, 110); // starts over from the first swing
            Assert.Equal(1, World.rigidTransformManager.Count);
        }

        [Fact]
        public void TheShovelKeepsToItsLimits()
        {
            Press(Key.Digit2);
            Look(0f, -450f);
            var shovel = Scene.Get<ShovelTool>();
            var dirt = new List<int>();
            shovel.onDirtCountChange += dirt.Add;
            var edits = new List<int2>();
            World.heightfield.OnHeightfieldPointModified += (corner, raw) => edits.Add(corner);
            Shovel(1); // nothing to dump
            Assert.Empty(edits);

            // A full shovel (as a scene may save it) digs no more, but dumps.
            typeof(ShovelTool).GetField("dirtCounter", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(shovel, 10);
            Shovel(0);
            Assert.Empty(edits);
            Shovel(1);
            Assert.Single(edits);
            Assert.Equal(new[] { 9 }, dirt);

            // The ground in view lowered to the bottom: nothing left to dig.
            for (int x = -3; x <= 3; x++)
                for (int z = -2; z <= 4; z++)
                    World.heightfield.SetRawHeight(x, z, 0);
            Frames(1);
            edits.Clear();
            LookAt(new Vector3(0.2f, 0f, 0.8f));
            Shovel(0);
            Assert.Empty(edits);
            Assert.Equal(new[] { 9 }, dirt);
            Assert.Equal(0, World.heightfield.GetRawHeight(0, 1));
        }
    }
}
