/*
 * Tests the player controls by feeding simulated keyboard and mouse input to the built example
 * scene: walking, sprinting and mouse look, choosing tools by number key and scroll wheel,
 * grabbing, stashing and throwing logs, and refusing a save whose player section was edited. Each
 * test starts a session with SessionPlay.Start, sets input, and then runs frames so the loop can
 * consume that input before anything is asserted.
 */
using System;
using System.Collections.Generic;
using LORRIVEX.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LORRIVEX.Tests
{
    public class PlayerTests : EngineTest
    {
        /// <summary>
        /// Resolves the possessed handle to its current slot in the GPU instance buffer and copies
        /// exactly that one record into a one-element array.
        /// </summary>
        private static Vector3 PlayerVelocity()
        {
            var info = new LORRIVEXInstanceInfo[1];
            World.lorrivex.GetInstanceInfoBuffer().GetData(info, 0, World.lorrivex.ResolveHandle(Scene.Player.PossessedHandle), 1);
            return info[0].velocity;
        }

        [Fact]
        public void MoveSprintLook()
        {
            SessionPlay.Start();
            Keyboard.current.SetKey(Key.W, true);
            Frames(1);
            // After Start the camera faces +z, so one frame of W alone gives unit speed straight
            // ahead.
            Assert.Equal(new Vector3(0f, 0f, 1f), PlayerVelocity());

            Keyboard.current.SetKey(Key.LeftShift, true);
            // At 0.1 degrees per mouse unit, 900 units turn the view by 90 degrees and 300 units
            // tilt it by 30 degrees.
            Mouse.current.AddDelta(new Vector2(900f, 300f)); // turn right a quarter, look up
            Frames(2);
            Vector3 velocity = PlayerVelocity();
            // Sprinting doubles the speed to 2, and after the quarter turn all of it points along
            // +x.
            Assert.Equal(2f, velocity.x, 3);
            Assert.Equal(0f, velocity.z, 3);
            Vector3 euler = Scene.Camera.transform.eulerAngles;
            Assert.Equal(90f, euler.y, 2);
            // Looking up 30 degrees reads as 330 because Euler angles are reported in the range 0
            // to 360.
            Assert.Equal(330f, euler.x, 2);

            Keyboard.current.SetKey(Key.W, false);
            Frames(1);
            // Releasing the key stops the creature within one frame, with no speed carried over.
            Assert.Equal(Vector3.zero, PlayerVelocity());
        }

        [Fact]
        public void PickATool()
        {
            SessionPlay.Start();
            var selected = new List<(Tool from, Tool to)>();
            var scrolled = new List<(Tool from, Tool to)>();
            Scene.Player.onToolSelected += (from, to) => selected.Add((from, to));
            Scene.Player.onToolScrolled += (from, to) => scrolled.Add((from, to));
            // Keys 1 to 4 select axe, shovel, blueprint and weapon; the first recorded change
            // shows that the axe is current after Start.
            Tool axe = Scene.Get<AxeTool>(), shovel = Scene.Get<ShovelTool>(), blueprint = Scene.Get<BlueprintTool>();

            SessionPlay.Press(Key.Digit2);
            Assert.Same(shovel, Scene.Player.CurrentTool);
            Assert.True(shovel.enabled);
            Assert.False(axe.enabled);

            Mouse.current.AddScroll(new Vector2(0f, 1f));
            Frames(1);
            Assert.Same(blueprint, Scene.Player.CurrentTool);
            // Both keys and the wheel raise onToolSelected, but only the wheel step raises
            // onToolScrolled.
            Assert.Equal(new[] { (axe, shovel), (shovel, blueprint) }, selected);
            Assert.Equal(new[] { (shovel, blueprint) }, scrolled);
        }

        [Fact]
        public void GrabHolsterThrow()
        {
            SessionPlay.Start();
            RigidTransform log = SessionPlay.SpawnLog(new Vector3(0f, 1.5f, 1.2f)); // in reach, in front of the camera
            var holstered = new List<bool>();
            Scene.Hand.onHolsterChanged += holstered.Add;
            // Five frames let the new log settle within reach before the click.
            Frames(5);

            SessionPlay.Click(0);
            Assert.True(Scene.Hand.IsHandCarrying);
            Assert.True(log.IsCarried);

            SessionPlay.Click(1);
            Assert.False(Scene.Hand.IsHandCarrying);
            // After a right click the hand is empty and the log sits in slot 1; slot 0 is what the
            // hand holds.
            Assert.True(Scene.Hand.TryGetWorldCarryAssignment(1, out HandService.WorldCarryAssignment slot));
            Assert.Same(log, slot.rigid);
            SessionPlay.Click(1);
            Assert.True(Scene.Hand.IsHandCarrying);
            // onHolsterChanged reports true when a log is stashed and false when it returns to the
            // hand.
            Assert.Equal(new[] { true, false }, holstered);

            bool? thrown = null;
            Scene.Hand.onThrowCompleted += t => thrown = t;
            SessionPlay.Click(0, 60); // pull back, then let go
            Assert.True(thrown);
            Assert.False(log.IsCarried);
            Assert.False(Scene.Hand.IsHandCarrying);
            // The throw sends the log forward along the camera's +z at more than 1 unit per
            // second.
            Assert.True(log.LinearVelocity.z > 1f);
        }

        [Fact]
        public void ToolSwitchingWrapsAroundAndStopsWhenNotAllowed()
        {
            SessionPlay.Start();
            Tool axe = Scene.Get<AxeTool>(), weapon = Scene.Get<WeaponTool>();
            SessionPlay.Press(Key.Digit4);
            Assert.Same(weapon, Scene.Player.CurrentTool);
            SessionPlay.Press(Key.Digit5); // no fifth tool
            Assert.Same(weapon, Scene.Player.CurrentTool);
            // Scrolling up from the last tool wraps around to the first tool, and scrolling down
            // from the first wraps back to the last.
            Mouse.current.AddScroll(new Vector2(0f, 1f));
            Frames(1);
            Assert.Same(axe, Scene.Player.CurrentTool);
            Mouse.current.AddScroll(new Vector2(0f, -1f));
            Frames(1);
            Assert.Same(weapon, Scene.Player.CurrentTool);

            World.promptUI.ShowMessage("A prompt"); // the cursor shows: no scrolling
            Mouse.current.AddScroll(new Vector2(0f, 1f));
            Frames(1);
            Assert.Same(weapon, Scene.Player.CurrentTool);
            World.promptUI.Consent(true);

            // Scrolling up from the axe would give the shovel, so the weapon still being current
            // shows that the key and the wheel were both ignored.
            Scene.Player.SetAllowCyclingTools(false);
            SessionPlay.Press(Key.Digit1);
            Mouse.current.AddScroll(new Vector2(0f, 1f));
            Frames(1);
            Assert.Same(weapon, Scene.Player.CurrentTool);
        }

        [Fact]
        public void FullCarrySlotsKeepTheItemInHand()
        {
            SessionPlay.Start();
            var holstered = new List<bool>();
            Scene.Hand.onHolsterChanged += holstered.Add;
            var logs = new List<RigidTransform>();
            for (int i = 0; i < 3; i++)
            {
                logs.Add(SessionPlay.SpawnLog(new Vector3(0f, 1.5f, 1.2f)));
                Frames(5);
                SessionPlay.Click(0);
                Assert.True(logs[i].IsCarried);
                SessionPlay.Click(1);
            }
            Assert.Equal(new[] { true, true }, holstered); // two carry slots; the third stays in hand
            Assert.True(Scene.Hand.IsHandCarrying);
            Assert.True(Scene.Hand.TryGetWorldCarryAssignment(0, out HandService.WorldCarryAssignment hand));
            Assert.Same(logs[2], hand.rigid);

            SessionPlay.Click(0); // drop it: no pull-back, no throw
            Assert.False(logs[2].IsCarried);
            // With the hand empty, a right click brings back the first log that was stashed.
            SessionPlay.Click(1);
            Assert.True(Scene.Hand.TryGetWorldCarryAssignment(0, out hand));
            Assert.Same(logs[0], hand.rigid);
        }

        [Fact]
        public void ThePlayerSectionRefusesAnotherToolCount()
        {
            SessionPlay.Start();
            SessionPlay.Press(Key.F5);
            // F5 saves under the map name "test", so the file is test.world in the persistent
            // folder.
            UntilDone(() => !World.worldSerializer.IsBusy);
            string path = System.IO.Path.Combine(dataPath, "test.world");
            var sections = SessionPlay.ReadSections(path);
            int player = sections.FindIndex(s => s.id == "player.state");
            // The payload starts with the three bytes "PLY", so the tool count is the int at
            // offset 3; 5 is one more than the scene's four tools.
            BitConverter.TryWriteBytes(sections[player].payload.AsSpan(3), 5); // "PLY", then the tool count
            SessionPlay.WriteSections(path, sections);
            SessionPlay.Press(Key.Digit2);

            bool? loaded = null;
            World.worldSerializer.Load("test", ok => loaded = ok);
            UntilDone(() => loaded != null);
            Assert.False(loaded);
            // The refused load leaves the shovel, chosen after the save, as the current tool.
            Assert.IsType<ShovelTool>(Scene.Player.CurrentTool);
        }
    }
}
