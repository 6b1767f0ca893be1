/*
 * Drives the build system through the input a player gives and through direct manager calls, then
 * checks the ghosts, parts, nav edges and stations that result. Ghosts are planned from the build
 * menu or with CreateGhostBuildPart, ordered built with E, and become parts once their logs are
 * delivered. Each test records GhostBuildPartManager events in lists or counters and asserts on
 * them. Creatures are not left to walk: Arrive and Deliver fire the go-to behaviors' arrival
 * callbacks by reflection, and Frames lets the game react. Some tests edit the shared
 * Scene.BuildParts templates, and they do so before the ghost or part that must see the change is
 * made.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LORRIVEX.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LORRIVEX.Tests
{
    public class BuildTests : ToolSceneTest
    {
        private static GhostBuildPartManager Ghosts => World.ghostBuildPartManager;

        /// <summary>Clicks the active button labelled label, as the player's pointer would.</summary>
        private static void Click(string label)
        {
            // Searches TMP_Text objects in instance-ID order and clicks for the first whose text
            // equals label. The button is looked up among the text's parents, else among its
            // parent's children, so a label placed beside its button also works. A matching text
            // with no button is skipped, and the loop returns after one click, so at most one
            // button is pressed.
            foreach (TMP_Text text in Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.InstanceID))
            {
                Button button = text.text == label ? text.GetComponentInParent<Button>() ?? text.transform.parent?.GetComponentInChildren<Button>() : null;
                if (button == null) continue;
                // A left-button PointerEventData on the current EventSystem goes straight to
                // OnPointerClick, so no pointer position or UI raycast is involved.
                button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
                return;
            }
            Assert.Fail("No button labelled " + label);
        }

        /// <summary>Plays the flow field of every active command of the behavior reporting all its agents at the end
        /// (creature movement runs in compute kernels); the game takes it from there.</summary>
        private static void Arrive<T>(int commands = int.MaxValue) where T : LORRIVEXGoToAndAct
        {
            // The private _activeCommands list of the LORRIVEXGoToAndAct base and the non-public
            // OnAllAgentsReachedDestination of T are reached by reflection, so renaming either
            // breaks these tests at run time, not at compile time.
            T behavior = World.lorrivexCommandManager.GetCommand<T>();
            var active = (List<LORRIVEXGoToAndAct.Command>)typeof(LORRIVEXGoToAndAct).GetField("_activeCommands", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(behavior);
            MethodInfo reached = typeof(T).GetMethod("OnAllAgentsReachedDestination", BindingFlags.NonPublic | BindingFlags.Instance);
            // Take(commands) keeps the first commands entries in list order. ToArray copies them
            // first, so the loop stays valid if the callback removes a finished command from the
            // list. Each call passes the command and null as the second argument.
            foreach (LORRIVEXGoToAndAct.Command command in active.Take(commands).ToArray())
                reached.Invoke(behavior, new object[] { command, null });
            // Two frames let the game act on the arrivals before the caller asserts.
            Frames(2);
        }

        /// <summary>Creatures carry the claimed logs (all, or the first few) to their ghosts.</summary>
        private static void Deliver(int logs = int.MaxValue)
        {
            // Pickups are resolved first, limited to logs, and then every active drop-off. With
            // Deliver(1) and two claimed logs, one log goes into the ghost and the other stays on
            // the ground, as the material test checks.
            Arrive<LORRIVEXPickupBehavior>(logs);
            Arrive<LORRIVEXDropoffBehavior>();
        }

        /// <summary>
        /// Spawning through rigidTransformManager makes the log count in
        /// rigidTransformManager.Count, which the construction tests compare before and after
        /// delivery.
        /// </summary>
        private static RigidTransform SpawnLog(Vector3 position) => World.rigidTransformManager.Spawn(Scene.Tree.onChopped[0].prefab, position, Quaternion.identity);

        private static bool PartBelow(Vector3 point, out int template, out Vector3Int cell, out BuildPart.Rotation rotation)
        {
            // The outs are set first because the && below skips TryGetBuildPart when the ray
            // misses; a miss then reports template -1.
            template = -1;
            cell = default;
            rotation = default;
            // The ray starts 3 above point and runs 5 down, so it hits any surface from 3 above to
            // 2 below point. Callers pass a cell centre at floor height, y = 1.
            return World.Raycast(point + Vector3.up * 3f, Vector3.down, 5f, out World.HitInfo hit)
                   && World.buildPartManager.TryGetBuildPart(hit, out template, out cell, out rotation);
        }

        [Fact]
        public void PlanABuildPart()
        {
            // Recording every ghost reported lets Assert.Single below prove that no extra ghost
            // was created or removed.
            var created = new List<GhostBuildPartManager.GhostBuildPart>();
            var removed = new List<GhostBuildPartManager.GhostBuildPart>();
            Ghosts.onGhostCreated += created.Add;
            Ghosts.onGhostRemoved += removed.Add;
            Press(Key.Digit3);
            Look(0f, -450f);

            // Holding the right button opens the build menu. The wait ends as soon as
            // BuildPartUI.IsOpen, and the assert fails if it never opens.
            Mouse.current.SetButton(1, true);
            UntilDone(() => BuildPartUI.IsOpen, 100);
            Assert.True(BuildPartUI.IsOpen);
            // Clicking Wall both picks the part and closes the menu, which is checked before the
            // right button is released.
            Click("Wall");
            Assert.False(BuildPartUI.IsOpen);
            Mouse.current.SetButton(1, false);
            Frames(1);

            // Five turns: R_90, R_180, R_270, back to R_0, then R_90.
            for (int i = 0; i < 5; i++) Press(Key.R);
            Frames(3);
            // Hold(0, 1) is the placing press. The single ghost created must be BuildParts[1], so
            // the Wall entry is template 1. It is turned R_90 after the five presses and stands at
            // ground height.
            Hold(0, 1);
            var ghost = Assert.Single(created);
            Assert.Equal(Scene.BuildParts[1], ghost.buildPart);
            Assert.Equal(BuildPart.Rotation.R_90, ghost.rotation);
            Assert.Equal(Scene.GroundHeight, ghost.gridPos.y);

            // The ghost's first collision shape, carried into world space by localToWorld, gives a
            // point on the ghost to aim at. Hold(1, 1) there removes it, and Assert.Same shows
            // that the removed ghost is the very object that was created.
            Vector3 centre = (ghost.localToWorld * ghost.buildPart.collisionShapes[0]).GetPosition();
            LookAt(centre);
            Hold(1, 1);
            Assert.Same(ghost, Assert.Single(removed));
            Assert.False(Ghosts.GetGhostBuildPart(Scene.Camera.transform.position, Scene.Camera.transform.forward, 5f, out _));
        }

        [Fact]
        public void BuildAPlannedPart()
        {
            // The look target (0.5, 1.05, 2.5) is the middle of cell (0, 1, 2) in x and z, just
            // above y = 1, where this floor ghost stands.
            var cell = new Vector3Int(0, 1, 2);
            Assert.True(Ghosts.CreateGhostBuildPart(0, cell, BuildPart.Rotation.R_0));
            var built = new List<GhostBuildPartManager.GhostBuildPart>();
            Ghosts.onGhostConstructed += built.Add;
            // Taken before SpawnLog, so the count after delivery is compared with the world as it
            // was before the log existed.
            int rigids = World.rigidTransformManager.Count;
            SpawnLog(new Vector3(2f, 1.5f, 2f));
            LookAt(new Vector3(0.5f, 1.05f, 2.5f));

            // E on the ghost orders construction. Nothing is built until logs arrive, because the
            // floor needs material.
            Press(Key.E);
            Assert.Empty(built);
            Deliver();

            Assert.Equal(cell, Assert.Single(built).gridPos);
            Assert.Equal(rigids, World.rigidTransformManager.Count); // the log went into the part
            // A ray at the same cell centre finds a built part of template 0 at the ghost's cell,
            // and no ghost is left along the camera's view.
            Assert.True(PartBelow(new Vector3(0.5f, 1f, 2.5f), out int template, out Vector3Int at, out _));
            Assert.Equal((0, cell), (template, at));
            Assert.False(Ghosts.GetGhostBuildPart(Scene.Camera.transform.position, Scene.Camera.transform.forward, 5f, out _));
        }

        [Fact]
        public void UseABuildPart()
        {
            // Template 0 goes at (0, 1, 1) and template 2 at (0, 1, 2); each look below aims at
            // the middle of one of these cells.
            World.buildPartManager.CreateBuildPart(0, new Vector3Int(0, 1, 1), BuildPart.Rotation.R_0);
            World.buildPartManager.CreateBuildPart(2, new Vector3Int(0, 1, 2), BuildPart.Rotation.R_0);

            LookAt(new Vector3(0.5f, 1.1f, 1.5f)); // the floor does nothing when used
            // Hold(0, 1) is the use press in both checks; only the second one shows the prompt.
            Hold(0, 1);
            Assert.False(World.promptUI.IsShowing);

            LookAt(new Vector3(0.5f, 1.5f, 2.5f)); // the bed asks to sleep
            Hold(0, 1);
            Assert.True(World.promptUI.IsShowing);
            // GetComponentsInChildren(true) also returns inactive texts, so the line is found
            // wherever it sits in the prompt.
            Assert.Contains("Still early in the day, sleep?", World.promptUI.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));
        }

        [Fact]
        public void GhostsAreRefusedTwiceInPlaceForUnknownPartsAndOutOfBounds()
        {
            var cell = new Vector3Int(2, 1, 2);
            int created = 0, removed = 0;
            Ghosts.onGhostCreated += _ => created++;
            Ghosts.onGhostRemoved += _ => removed++;

            // Uniqueness is per cell and rotation: the same wall again at R_0 is refused, but
            // R_180 in the same cell is accepted.
            Assert.True(Ghosts.CreateGhostBuildPart(1, cell, BuildPart.Rotation.R_0));
            Assert.False(Ghosts.CreateGhostBuildPart(1, cell, BuildPart.Rotation.R_0));
            Assert.True(Ghosts.CreateGhostBuildPart(1, cell, BuildPart.Rotation.R_180));
            // Indices 3 and -1 name no template, and x = Cell.maxX + 1 lies outside the grid. None
            // of these raises onGhostCreated, so the count stays at 2.
            Assert.False(Ghosts.CreateGhostBuildPart(3, cell, BuildPart.Rotation.R_0));
            Assert.False(Ghosts.CreateGhostBuildPart(-1, cell, BuildPart.Rotation.R_0));
            Assert.False(Ghosts.CreateGhostBuildPart(0, new Vector3Int(Cell.maxX + 1, 1, 0), BuildPart.Rotation.R_0));
            Assert.Equal(2, created);

            // The wall at R_0 stands along z = 2.5 of its cell; a ray at it finds that ghost.
            Assert.True(Ghosts.GetGhostBuildPart(new Vector3(2.5f, 1.5f, 1f), Vector3.forward, 3f, out var ghost));
            Assert.Equal(BuildPart.Rotation.R_0, ghost.rotation);
            // Removing twice raises onGhostRemoved only once, so the second remove of the same
            // ghost does nothing. Constructing the removed ghost is then refused, and no part
            // appears in its cell.
            Ghosts.RemoveGhostBuildPart(ghost);
            Ghosts.RemoveGhostBuildPart(ghost);
            Assert.Equal(1, removed);
            Assert.False(Ghosts.ConstructGhostBuildPart(ghost));
            Assert.False(PartBelow(new Vector3(2.5f, 1f, 2.5f), out _, out _, out _));
            Assert.True(Ghosts.CreateGhostBuildPart(1, cell, BuildPart.Rotation.R_0)); // the place is free again
        }

        [Fact]
        public void BuildPartsBringBlocksNavPreventsAndStationsAndTakeThemAway()
        {
            BuildPartManager parts = World.buildPartManager;
            // navPrevents is added to the shared wall template before CreateBuildPart, so the wall
            // created next carries the blocked edge.
            Scene.BuildParts[1].navPrevents.Add(new BuildPart.NavEdge(Vector3Int.zero, Side.FRONT));
            var wall = new Vector3Int(3, 1, 3);
            var bed = new Vector3Int(6, 1, 6);
            parts.CreateBuildPart(1, wall, BuildPart.Rotation.R_90);
            // The bed is created twice and a floor outside the grid once. The test goes on past
            // both calls, and the checks below expect only one station.
            parts.CreateBuildPart(2, bed, BuildPart.Rotation.R_0);
            parts.CreateBuildPart(2, bed, BuildPart.Rotation.R_0);
            parts.CreateBuildPart(0, new Vector3Int(Cell.maxX + 1, 1, 0), BuildPart.Rotation.R_0);

            // Turned a quarter, the wall's front edge of cell (0,0,0) is the right edge of cell (0,0,-1).
            Assert.True(PartBelow(new Vector3(3.5f, 1f, 2.5f), out int template, out Vector3Int at, out BuildPart.Rotation rotation));
            Assert.Equal((1, wall, BuildPart.Rotation.R_90), (template, at, rotation));
            // The blocked edge lies between cells (3, 1, 2) and (4, 1, 2). Sliding right from the
            // first and left from the second are both refused, while the front of (3, 1, 2) stays
            // open.
            Assert.False(World.navManager.IsLateralSlideAllowed(new Vector3Int(3, 1, 2), Side.RIGHT));
            Assert.False(World.navManager.IsLateralSlideAllowed(new Vector3Int(4, 1, 2), Side.LEFT));
            Assert.True(World.navManager.IsLateralSlideAllowed(new Vector3Int(3, 1, 2), Side.FRONT));

            var stations = new List<LORRIVEXStation>();
            // GetStations fills the list it is given. A single entry shows that the duplicate bed
            // made no second station, and its Position is the bed's cell.
            World.box3DManager.GetStations(stations);
            LORRIVEXStation station = Assert.Single(stations);
            Assert.Equal((Vector3)bed, station.Position);
            // A ray straight down through the bed's middle with the LORRIVEX_STATION mask hits the
            // station's box. boxId maps back to the same station object, and the hit carries
            // interactivity data.
            Assert.True(World.Raycast(new Vector3(6.5f, 4f, 6.5f), Vector3.down, 5f, out World.HitInfo hit, CPUCollisionMask.LORRIVEX_STATION));
            Assert.True(World.box3DManager.TryGetStation(hit.boxId.Value, out LORRIVEXStation hitStation));
            Assert.Same(station, hitStation);
            Assert.NotNull(hit.interactivityData);

            // Removal takes the same template, cell and rotation used at creation. Afterwards the
            // part, the blocked edge and the station are all gone, and the station reports
            // IsDisposed.
            parts.RemoveBuildPart(1, wall, BuildPart.Rotation.R_90);
            parts.RemoveBuildPart(2, bed, BuildPart.Rotation.R_0);
            Assert.False(PartBelow(new Vector3(3.5f, 1f, 2.5f), out _, out _, out _));
            Assert.True(World.navManager.IsLateralSlideAllowed(new Vector3Int(3, 1, 2), Side.RIGHT));
            Assert.True(station.IsDisposed);
            // Cleared so that the second GetStations result is judged on its own.
            stations.Clear();
            World.box3DManager.GetStations(stations);
            Assert.Empty(stations);
        }

        [Fact]
        public void AGhostIsBuiltOnlyWhenEveryMaterialIsDelivered()
        {
            // The floor needs two logs (two entries of one material); the wall needs nothing.
            BuildPart floor = Scene.BuildParts[0];
            // floor is the same object as Scene.BuildParts[0], so the doubled list applies to the
            // ghost created below.
            floor.constructionRequirements = new[] { floor.constructionRequirements[0], floor.constructionRequirements[0] };
            Scene.BuildParts[1].constructionRequirements = new ConstructionRequirement[0];
            var built = new List<GhostBuildPartManager.GhostBuildPart>();
            Ghosts.onGhostConstructed += built.Add;
            Assert.True(Ghosts.CreateGhostBuildPart(0, new Vector3Int(0, 1, 2), BuildPart.Rotation.R_0));
            SpawnLog(new Vector3(2f, 1.5f, 2f));
            SpawnLog(new Vector3(-2f, 1.5f, 2f));
            LookAt(new Vector3(0.5f, 1.05f, 2.5f));

            Press(Key.E);
            // After Deliver(1), one log has gone into the ghost and the other is the only rigid
            // transform left. One of the two requirements is met, so nothing is built yet.
            Deliver(1);
            Assert.Empty(built);
            Assert.Equal(1, World.rigidTransformManager.Count);
            Deliver();
            Assert.Equal(floor, Assert.Single(built).buildPart);

            // E on a wall ghost builds it during the press, with no delivery, since its
            // requirements are empty.
            Assert.True(Ghosts.CreateGhostBuildPart(1, new Vector3Int(0, 1, 3), BuildPart.Rotation.R_0));
            LookAt(new Vector3(0.5f, 1.5f, 3.5f));
            Press(Key.E);
            Assert.Equal(2, built.Count);

            // A ghost that needs nothing is built at once; the command goes on for the ghost beside it.
            Assert.True(Ghosts.CreateGhostBuildPart(0, new Vector3Int(1, 1, 3), BuildPart.Rotation.R_0));
            Assert.True(Ghosts.CreateGhostBuildPart(1, new Vector3Int(0, 1, 4), BuildPart.Rotation.R_0));
            // E aims at the wall ghost, which is built at once. The floor ghost beside it then
            // waits for logs, and none exist yet.
            LookAt(new Vector3(0.5f, 1.5f, 4.5f));
            Press(Key.E);
            Assert.Equal(3, built.Count);
            SpawnLog(new Vector3(2f, 1.5f, 2f));
            SpawnLog(new Vector3(-2f, 1.5f, 2f));
            // Twenty-five frames of 0.5 each add up to 12.5 of frame time. That lets the command
            // look for materials again and find the two new logs.
            EngineLoop.FrameDelta = 0.5f;
            Frames(25); // the command looks for materials again
            Deliver();
            Assert.Equal(4, built.Count);
        }
    }
}
