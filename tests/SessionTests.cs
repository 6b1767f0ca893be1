/*
 * Tests drive the example scene the way a player would, then check the shared static World and
 * Scene state. Each test first builds the scene, either directly or through SessionPlay.Start, and
 * then advances the engine frame by frame. SessionPlay turns key and mouse presses into frames
 * with input down and then up, and reads counts and prompt text back. Quick save and load are F5
 * and F9 presses followed by a wait until the serializer is idle. The saved file is then read back
 * as named sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using LORRIVEX.Example;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LORRIVEX.Tests
{
    /// <summary>Driving the example scene as a player: start playing, press keys and buttons, read the save file.</summary>
    internal static class SessionPlay
    {
        /// <summary>Builds the scene, lets the camera settle on the possessed creature and declines the tutorial.</summary>
        public static void Start()
        {
            Scene.Build();
            EngineLoop.RunFrames(30);
            World.promptUI.Consent(false); // "Play Tutorial?" No
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// Each press advances exactly two frames: one with the key held down and one after it is
        /// released, so code that reads input sees both edges.
        /// </summary>
        public static void Press(Key key)
        {
            Keyboard.current.SetKey(key, true);
            EngineLoop.RunFrame();
            Keyboard.current.SetKey(key, false);
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// Advances holdFrames frames with the button down plus one frame released, so the default
        /// click takes two frames.
        /// </summary>
        public static void Click(int button, int holdFrames = 1)
        {
            Mouse.current.SetButton(button, true);
            EngineLoop.RunFrames(holdFrames);
            Mouse.current.SetButton(button, false);
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// Looks up the template's index first, then reads the count field of that slot in the
        /// template entry list.
        /// </summary>
        public static int Count(Template template) => World.lorrivex.GetTemplateEntries()[World.lorrivex.GetTemplateIndex(template)].count;

        public static string PromptText => World.promptUI.transform.Find("messageText").GetComponent<TMP_Text>().text;

        /// <summary>
        /// Spawns whatever prefab is registered at index 0, with no rotation. The returned
        /// RigidTransform lets a test move it later.
        /// </summary>
        public static RigidTransform SpawnLog(Vector3 position)
        {
            World.rigidTransformManager.TryGetPrefab(0, out GameObject prefab);
            return World.rigidTransformManager.Spawn(prefab, position, Quaternion.identity);
        }

        /// <summary>
        /// File layout is the ASCII tag "WSD", an Int32 section count, then for each section an
        /// Int32-prefixed UTF-8 id and an Int32-prefixed payload. C# evaluates tuple elements left
        /// to right, so the id is read before the payload. For example, id "day.state" with a
        /// 12-byte payload takes 4+9+4+12 = 29 bytes.
        /// </summary>
        public static List<(string id, byte[] payload)> ReadSections(string path)
        {
            var sections = new List<(string, byte[])>();
            using var reader = new BinaryReader(File.OpenRead(path));
            Assert.Equal("WSD", Encoding.ASCII.GetString(reader.ReadBytes(3)));
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
                sections.Add((Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())), reader.ReadBytes(reader.ReadInt32())));
            // Fails the test if any bytes remain after the last section, so the count must match
            // the sections actually written.
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
            return sections;
        }

        public static void WriteSections(string path, List<(string id, byte[] payload)> sections)
            => File.WriteAllBytes(path, EngineTest.WorldFile(sections.ToArray()));
    }

    /// <summary>
    /// Relies on Frames, UntilDone and dataPath from the EngineTest base.
    /// </summary>
    public class SessionTests : EngineTest
    {
        /// <summary>
        /// The file an F5 quick save produces, which SaveTheWorld reads back.
        /// </summary>
        private string SavePath => Path.Combine(dataPath, "test.world");

        /// <summary>
        /// The serializer must still be busy after Press's two frames. This proves the key started
        /// the operation, and only then does the test wait for it to finish.
        /// </summary>
        private static void QuickSaveOrLoad(Key key)
        {
            SessionPlay.Press(key);
            Assert.True(World.worldSerializer.IsBusy);
            UntilDone(() => !World.worldSerializer.IsBusy);
        }

        /// <summary>
        /// The ray starts at height 10 and reaches down to −10. It returns null when nothing is hit
        /// or the hit is not a build part; otherwise the hit's part index is mapped back to its
        /// Scene.BuildParts entry.
        /// </summary>
        private static BuildPart PartAt(float x, float z)
        {
            if (!World.Raycast(new Vector3(x, 10f, z), Vector3.down, 20f, out World.HitInfo hit)
                || !World.buildPartManager.TryGetBuildPart(hit, out int index, out _, out _))
                return null;
            return Scene.BuildParts[index];
        }

        /// <summary>
        /// The camera position is taken before any frame runs. After one frame a single unpossessed
        /// player exists, standing on a walkable cell within 8 units of the camera on x and z.
        /// Possession follows on the second frame and three children on the third.
        /// </summary>
        [Fact]
        public void StartASession()
        {
            Scene.Build();
            Vector3 camera = Scene.Camera.transform.position;
            Frames(1);
            Handle[] players = World.lorrivex.GetAllHandlesByTemplate(World.lorrivex.GetTemplateIndex(Scene.PlayerTemplate));
            Assert.Single(players);
            Assert.False(Scene.Player.IsPossessing);
            Vector3 spawn = World.lorrivex.GetInstanceMatrixImmediate(players[0]).Value.GetColumn(3);
            Assert.True(World.navManager.IsWalkableSurface(Vector3Int.FloorToInt(spawn)));
            Assert.InRange(Mathf.Abs(spawn.x - camera.x), 0f, 8f);
            Assert.InRange(Mathf.Abs(spawn.z - camera.z), 0f, 8f);

            Frames(1);
            Assert.Equal(players[0], Scene.Player.PossessedHandle);
            Frames(1);
            Assert.Equal(3, SessionPlay.Count(Scene.ChildTemplate));

            // Two kinds created in one frame, the later kinds empty: each keeps its own slot.
            int wolf = World.lorrivex.GetTemplateIndex(Scene.WolfTemplate), log = World.lorrivex.GetTemplateIndex(Scene.LogTemplate);
            // Two matrices and two template indices, one instance of each kind.
            Handle[] created = World.lorrivex.CreateInstances(new[] { Matrix4x4.identity, Matrix4x4.identity }, new[] { wolf, log }, null);
            Frames(1);
            Assert.NotEqual(World.lorrivex.ResolveHandle(created[0]), World.lorrivex.ResolveHandle(created[1]));
        }

        /// <summary>
        /// Counts must match and each expected id must be present. With eight distinct ids this
        /// allows no missing, extra or duplicate sections, while the order stays free.
        /// </summary>
        [Fact]
        public void SaveTheWorld()
        {
            Scene.Build();
            Frames(3);
            QuickSaveOrLoad(Key.F5);

            var ids = SessionPlay.ReadSections(SavePath).ConvertAll(s => s.id);
            var expected = new[] { "heightfield", "day.state", "build.parts", "build.stations", "rigid.transforms", "player.state", "tutorial.progress", "lorrivex.core" };
            Assert.Equal(expected.Length, ids.Count);
            Assert.All(expected, id => Assert.Contains(id, ids));
        }

        [Fact]
        public void LoadTheWorld()
        {
            Scene.Build();
            Frames(30);
            World.buildPartManager.CreateBuildPart(0, new Vector3Int(3, 1, 3), BuildPart.Rotation.R_0);
            while (Scene.BuildParts.Count < 64) Scene.BuildParts.Add(Scene.BuildParts[0]);
            Scene.BuildParts.Add(Scene.BuildParts[1]); // template 64 keeps its index in the save
            World.buildPartManager.CreateBuildPart(64, new Vector3Int(3, 1, 6), BuildPart.Rotation.R_0);
            RigidTransform log = SessionPlay.SpawnLog(new Vector3(-3f, 1.5f, 4f));
            Frames(2);
            // Values recorded before the save so the load can be compared against them.
            byte height = World.heightfield.GetRawHeight(5, 5);
            float hour = World.dayManager.CurrentTimeOfDay;
            QuickSaveOrLoad(Key.F5);

            // Every saved piece is changed after the save: height, day target, the private day
            // counter (set by reflection), the build parts, the log position, the held tool and
            // the tutorial prompt.
            World.heightfield.SetRawHeight(5, 5, (byte)(height + 3));
            World.dayManager.SetDaytimeTarget(false);
            typeof(DayManager).GetField("day", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(World.dayManager, 4);
            World.buildPartManager.RemoveBuildPart(0, new Vector3Int(3, 1, 3), BuildPart.Rotation.R_0);
            World.buildPartManager.CreateBuildPart(1, new Vector3Int(6, 1, 6), BuildPart.Rotation.R_0);
            log.SetPosition(new Vector3(20f, 1.5f, 20f));
            SessionPlay.Press(Key.Digit2);
            World.promptUI.Consent(true); // "Play Tutorial?" Yes
            Frames(1);
            // These checks confirm the changes took hold, so the assertions after F9 show that the
            // load reverted them.
            Assert.Equal(height + 3, World.heightfield.GetRawHeight(5, 5));
            Assert.Null(PartAt(3.5f, 3.5f));
            Assert.True(World.tutorialManager.PromptHandled);

            QuickSaveOrLoad(Key.F9);
            Assert.Equal(height, World.heightfield.GetRawHeight(5, 5));
            Assert.InRange(World.dayManager.CurrentTimeOfDay, hour - 0.01f, hour + 0.01f);
            Assert.Equal(0, World.dayManager.Day);
            // Assert.Same requires the very same list objects at indices 0 and 64, not equal
            // copies.
            Assert.Same(Scene.BuildParts[0], PartAt(3.5f, 3.5f));
            Assert.Same(Scene.BuildParts[64], PartAt(3.5f, 6.5f));
            // The part created after the save must be gone, and only the one saved log may remain.
            Assert.Null(PartAt(6.5f, 6.5f));
            Assert.Equal(1, World.rigidTransformManager.Count);
            Assert.True(World.rigidTransformManager.TryGetManagedRigid(0, out RigidTransform loaded));
            Assert.Equal(-3f, loaded.position.x, 2);
            Assert.Equal(4f, loaded.position.z, 2);
            Assert.IsType<AxeTool>(Scene.Player.CurrentTool);
            Assert.False(World.tutorialManager.PromptHandled);
            Assert.True(Scene.Player.IsPossessing);
        }

        [Fact]
        public void DayAndNight()
        {
            SessionPlay.Start();
            DayManager days = World.dayManager;
            Light sun = Scene.Get<Light>();
            SkyManager sky = Scene.Get<SkyManager>();
            SkyManager.SkyFrame morning = sky.orderedFrames[0], evening = sky.orderedFrames[1];
            Color SkyTint() => sky.skyMaterial.GetColor(Shader.PropertyToID("_SkyTint"));
            Assert.Equal(morning.skyTint.b, SkyTint().b, 2);
            // Ten minutes is 600 s, so at 60 s per frame the 6-to-18 transition moves 1.2 hours
            // per frame. After 5 frames the time is 6 + 5×1.2 = 12.
            EngineLoop.FrameDelta = 60f; // a day transition takes ten minutes
            int day = days.Day;

            Frames(5);
            Assert.Equal(12f, days.CurrentTimeOfDay, 1);
            Assert.Equal(90f, sun.transform.eulerAngles.x, 0); // noon: overhead
            // At noon the sun colour is expected halfway between the morning and evening frames.
            Assert.Equal((morning.lightColor.g + evening.lightColor.g) / 2f, sun.color.g, 0.01f);

            Frames(5);
            Assert.Equal(18f, days.CurrentTimeOfDay, 3);
            Assert.Equal(evening.skyTint.b, SkyTint().b, 3);
            Assert.Equal(evening.lightColor.g, sun.color.g, 3);
            Assert.Equal(day, days.Day);

            days.SetDaytimeTarget(false); // the night, as the bed sets it
            // After 4 frames the day is unchanged. The 5th crosses midnight and counts the new
            // day, and ten frames in all bring the time to 6.
            Frames(4);
            Assert.Equal(day, days.Day);
            Frames(1);
            Assert.Equal(day + 1, days.Day); // past midnight
            Frames(5);
            Assert.Equal(6f, days.CurrentTimeOfDay, 3);
            Assert.Equal(day + 1, days.Day);
        }

        /// <summary>
        /// Bed at the origin, under the player. The mouse delta turns the view so the click hits
        /// it.
        /// </summary>
        [Fact]
        public void SleepInABed()
        {
            SessionPlay.Start();
            World.buildPartManager.CreateBuildPart(Scene.BuildParts.IndexOf(Scene.Bed), new Vector3Int(0, 1, 0), BuildPart.Rotation.R_0);
            Mouse.current.AddDelta(new Vector2(450f, -850f)); // look down at the bed under the player
            Frames(3);
            int day = World.dayManager.Day, children = SessionPlay.Count(Scene.ChildTemplate);

            SessionPlay.Click(0);
            Assert.Equal("Still early in the day, sleep?", SessionPlay.PromptText);
            World.promptUI.Consent(true);
            Assert.Equal("3 are not sleeping yet, continue?", SessionPlay.PromptText);
            World.promptUI.Consent(true);
            CanvasGroup fade = World.fadeUI.GetComponentInChildren<CanvasGroup>();
            // After 40 frames the fade is fully opaque before any time skips.
            Frames(40);
            Assert.Equal(1f, fade.alpha);

            EngineLoop.FrameDelta = 0.1f;
            Frames(40);
            Assert.Equal(day + 1, World.dayManager.Day);
            Assert.Equal(6f, World.dayManager.CurrentTimeOfDay, 1);
            // 3^1.5 ≈ 5.196, which the assertion counts as 5 new children.
            Assert.Equal(children + 5, SessionPlay.Count(Scene.ChildTemplate)); // 3 children grow by 3^1.5
            Assert.Equal(0f, fade.alpha);
            Assert.False(World.promptUI.IsShowing);
        }

        [Fact]
        public void OnlyTheEndOfANightCountsADay()
        {
            SessionPlay.Start();
            DayManager days = World.dayManager;
            int day = days.Day;
            EngineLoop.FrameDelta = 60f;
            // Eleven 60 s frames are more than the 600 s transition, so the time settles at 18.
            // Reaching dusk alone must not count a day.
            Frames(11); // a whole day transition, 6 to 18
            Assert.Equal(day, days.Day);

            days.SetDaytimeTarget(true, instant: true);
            Assert.Equal(18f, days.CurrentTimeOfDay);
            Assert.Equal(day, days.Day);

            // The bed: jump over the night, then start the day.
            days.SetDaytimeTarget(false, instant: true);
            // Starting the day right after an instant night counts the day and sets 6:00 within
            // the call, before any frame runs.
            days.SetDaytimeTarget(true);
            Assert.Equal(day + 1, days.Day);
            Assert.Equal(6f, days.CurrentTimeOfDay);
            Frames(1);
            // One 60 s frame advances about 1.2 hours, to roughly 7.2, inside 6.5–8.
            Assert.InRange(days.CurrentTimeOfDay, 6.5f, 8f);
        }

        /// <summary>
        /// The two prompts can each be declined separately. While the second prompt is open, it
        /// recounts the creatures that are still awake every frame.
        /// </summary>
        [Fact]
        public void TheBedAsksAndWaitsForTheCreatures()
        {
            SessionPlay.Start();
            World.buildPartManager.CreateBuildPart(Scene.BuildParts.IndexOf(Scene.Bed), new Vector3Int(0, 1, 0), BuildPart.Rotation.R_0);
            Mouse.current.AddDelta(new Vector2(450f, -850f));
            Frames(3);
            int day = World.dayManager.Day;
            EngineLoop.FrameDelta = 0.1f;

            SessionPlay.Click(0);
            // Declining the first prompt closes it without a second question.
            World.promptUI.Consent(false); // not now
            Assert.False(World.promptUI.IsShowing);
            SessionPlay.Click(0);
            World.promptUI.Consent(true);
            // Accepting the first question but declining the second leaves the day unchanged even
            // after 40 frames.
            World.promptUI.Consent(false); // not while some are awake
            Frames(40);
            Assert.Equal(day, World.dayManager.Day);

            SessionPlay.Click(0);
            World.promptUI.Consent(true);
            int children = World.lorrivex.GetTemplateIndex(Scene.ChildTemplate);
            // A new child added while the prompt is open raises the awake count from 3 to 4 on the
            // next frame.
            World.lorrivex.CreateInstances(new[] { Matrix4x4.Translate(new Vector3(3.5f, 1f, 3.5f)) }, children, null);
            Frames(1);
            Assert.Equal("4 are not sleeping yet, continue?", SessionPlay.PromptText);

            // Deleting all children leaves no one awake, so after a frame the prompt closes by
            // itself and the sleep proceeds.
            World.lorrivex.DeleteInstances(World.lorrivex.GetAllHandlesByTemplate(children));
            Frames(1);
            Assert.False(World.promptUI.IsShowing); // all asleep: the prompt answers itself
            Frames(40);
            Assert.Equal(day + 1, World.dayManager.Day);
        }
    }
}
