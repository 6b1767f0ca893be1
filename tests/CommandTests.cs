/*
 * Tests how commands own creatures and how the player's command service sends them.
 * CommandAgentGroup is driven directly to check ownership: joining, leaving when a creature is
 * deleted, stopping once empty, and moving all members to another group. The later tests press F
 * and E, turn the view with the mouse, and then check which wolves are no longer free and which
 * flow field each one is on. Creatures are teleported with Creatures.Place and raycast hits are
 * written into compute buffers, and UntilDone waits for the game's response. Each test begins with
 * Creatures.Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LORRIVEX.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace LORRIVEX.Tests
{
    public class CommandTests : EngineTest
    {
        private static Handle[] FreeWolves() => Creatures.FreeWolves();

        /// <summary>
        /// deferReadyUntilAgents is set only for an empty group, so its onReady waits until agents
        /// arrive; the pickup group in the transfer test relies on this.
        /// </summary>
        private static CommandAgentGroup Group(CommandOwnershipKind kind, Handle[] agents, Action<CommandAgentGroup> onReady, Action onStopped)
            => CommandAgentGroup.Create(new CommandAgentGroup.Options
            {
                ownershipKind = kind,
                agentHandles = agents,
                deferReadyUntilAgents = agents.Length == 0,
                onReady = onReady,
                onStopped = onStopped,
            });

        [Fact]
        public void DeletedCreaturesLeaveTheirCommandWhichStopsOnceEmpty()
        {
            Creatures.Start();
            Handle[] wolves = Creatures.Of(Scene.WolfTemplate);
            int stopped = 0;
            // An attack group on the first two wolves; stopped counts onStopped calls.
            CommandAgentGroup group = Group(CommandOwnershipKind.Attack, wolves[..2], null, () => stopped++);

            Assert.Equal(2, group.AgentCount);
            // TryAcquire fails as a whole when any requested wolf is owned. Wolf 1 belongs to the
            // attack, and the free set checked right after still holds wolf 2, so wolf 2 was not
            // taken either.
            Assert.False(World.commandOwnershipService.TryAcquire(CommandOwnershipKind.Follow, new[] { wolves[1], wolves[2] }, out _));
            Assert.Equal(new HashSet<Handle>(wolves[2..]), new HashSet<Handle>(FreeWolves()));

            // Two frames after a deletion, the group has dropped that wolf. With one wolf left it
            // has not stopped.
            World.lorrivex.DeleteInstance(wolves[0]);
            Frames(2);
            Assert.Equal(new[] { wolves[1] }, group.GetAgentSnapshot());
            Assert.Equal(0, stopped);

            // Losing its last agent stops the group on its own. Dispose afterwards does not call
            // onStopped again, and the disposed group takes no new agents.
            World.lorrivex.DeleteInstance(wolves[1]);
            Frames(2);
            Assert.Equal(0, group.AgentCount);
            Assert.Equal(1, stopped);
            group.Dispose();
            Assert.Equal(1, stopped);
            Assert.Empty(group.AddAgents(new[] { wolves[2] }));
        }

        [Fact]
        public void CreaturesMoveFromOneCommandToAnotherWhole()
        {
            Creatures.Start();
            Handle[] wolves = Creatures.Of(Scene.WolfTemplate);
            CommandAgentGroup follow = Group(CommandOwnershipKind.Follow, wolves[..2], null, null);
            Handle[] ready = null;
            // The group starts empty, so onReady has not run yet.
            CommandAgentGroup pickup = Group(CommandOwnershipKind.PickupWorker, Array.Empty<Handle>(), g => ready = g.GetAgentSnapshot(), null);
            Assert.Null(ready);

            // AddAgents returns only the agents it took. Wolf 0 belongs to the follow group, so
            // nothing is added and ready stays null.
            Assert.Empty(pickup.AddAgents(new[] { wolves[0] }));
            // The transfer moves both wolves and fires the pickup group's onReady with them,
            // leaving follow empty. Follow cannot take wolf 0 back while pickup owns it.
            Assert.True(follow.TransferAllAgentsTo(pickup));
            Assert.Equal(wolves[..2], ready);
            Assert.Equal(0, follow.AgentCount);
            Assert.Empty(follow.AddAgents(new[] { wolves[0] }));
            // RemoveAgents returns only the members it held. Wolf 2 was never in pickup, so two
            // wolves come back, and follow can then add them again.
            Assert.Equal(wolves[..2], pickup.RemoveAgents(new[] { wolves[0], wolves[1], wolves[2] }));
            Assert.Equal(wolves[..2], follow.AddAgents(new[] { wolves[0], wolves[1] }));

            // Disposing follow frees its wolves.
            follow.Dispose();
            Assert.Contains(wolves[0], FreeWolves());
        }

        /// <summary>
        /// Holds key for holdFrames frames, then runs one more frame after release so the key-up is
        /// handled before the caller asserts. A tap is one frame; the long presses here pass 20 or
        /// 30.
        /// </summary>
        private static void Press(Key key, int holdFrames = 1)
        {
            Keyboard.current.SetKey(key, true);
            Frames(holdFrames);
            Keyboard.current.SetKey(key, false);
            Frames(1);
        }

        /// <summary>No to the tutorial, a click to lock the cursor (as the player does), then a look down; the cursor mid-screen.</summary>
        private static void LookDown(float degrees)
        {
            Scene.Get<PromptUI>().Consent(false); // no tutorial
            Mouse.current.SetPosition(new Vector2(Screen.width / 2f, Screen.height / 2f));
            Mouse.current.SetButton(0, true);
            Frames(1);
            Mouse.current.SetButton(0, false);
            Frames(1);
            // The y delta is -degrees × 10, so LookDown(20f) moves the mouse by -200.
            Mouse.current.AddDelta(new Vector2(0f, -degrees * 10f));
            Frames(1);
        }

        /// <summary>
        /// Reads the private _follow field of CommandService.
        /// </summary>
        private static FollowController Follow => Creatures.Field<FollowController>(Scene.Get<CommandService>(), "_follow");

        private static List<Vector3Int> PathOf(Handle agent, FloodPathRequest request, Vector3Int end)
        {
            // Waits until the request targets end, has finished with SUCCESS and has no pending
            // changes, so the uploaded flow field is the one for this target.
            UntilDone(() => request.end == end && !request.IsTaskRunning && request.state == FloodPathRequest.State.SUCCESS && !request.HasPendingChanges, 300);
            // Column 3 of the instance matrix is the translation; floored, it gives the agent's
            // cell, the start for Creatures.Walk over the uploaded field. The tests take the last
            // cell of the result as where the field leads.
            Matrix4x4 m = World.lorrivex.GetInstanceMatrixImmediate(agent).Value;
            return Creatures.Walk(Creatures.UploadedFlowField(), Vector3Int.FloorToInt(m.GetColumn(3)));
        }

        [Fact]
        public void FollowAndGoTo()
        {
            Creatures.Start();
            var commands = Scene.Get<CommandService>();
            int started = 0, goTo = 0;
            commands.onQuickFollowStarted += () => started++;
            commands.onGoToCommand += () => goTo++;
            Handle[] wolves = Creatures.Of(Scene.WolfTemplate);

            // A tap: the pack follows the player.
            Press(Key.F);
            // A one-frame F starts the quick follow once. After two frames, every wolf is on the
            // request's flow field (its private flowFieldId) and none is free.
            Assert.Equal(1, started);
            FloodPathRequest request = Follow.FollowFlowFieldRequest;
            Frames(2);
            Assert.All(wolves, w => Assert.Equal(Creatures.Field<byte>(request, "flowFieldId"), Creatures.Info(w).flowFieldIndex));
            Assert.Empty(FreeWolves());
            Vector3Int player = new Vector3Int(0, 1, 0);
            // The walk from the first wolf must end within 4 of the player's cell, (0, 1, 0).
            List<Vector3Int> path = PathOf(wolves[0], request, player);
            Assert.InRange(((Vector3)(path[^1] - player)).magnitude, 0f, 4f);
            Vector3Int followEnd = path[^1];

            // A long press with the cursor on the ground sends them there.
            LookDown(20f);
            // Looking down 20 puts the cursor target at cell (0, 1, 5), checked below; the
            // 20-frame press raises onGoToCommand once.
            Press(Key.F, 20);
            Assert.Equal(1, goTo);
            Vector3Int target = Vector3Int.FloorToInt(Follow.FollowCursorTargetPosition);
            Assert.Equal(new Vector3Int(0, 1, 5), target);
            // The same FloodPathRequest is reused with the new end. Its path ends within 4 of the
            // target and further along z than the follow path did.
            path = PathOf(wolves[0], request, target);
            Assert.InRange(((Vector3)(path[^1] - target)).magnitude, 0f, 4f);
            Assert.True(path[^1].z > followEnd.z);
        }

        /// <summary>Frames in which the creature raycast kernel finds the creature, its head 4 m ahead of the camera.</summary>
        private static void FramesHovering(int count, Handle creature, Faction faction)
        {
            // Each frame, one candidate is appended to the result buffers of every pending
            // creature raycast request, and then the frame runs. candidateData packs stableIndex
            // into the low 16 bits and the faction above them. For example, stableIndex 7 with
            // faction value 1 gives 7 | 1 << 16 = 65543, so stableIndex must stay below 65536.
            for (int i = 0; i < count; i++)
            {
                Vector3 head = Scene.Camera.transform.position + Scene.Camera.transform.forward * 4f;
                foreach (object request in Creatures.Field<IList>(World.Instance, "_lorrivexInstanceRaycastRequests"))
                    Creatures.Append(Creatures.Field<ComputeBuffer>(request, "resultCandidatesBuffer"), Creatures.Field<ComputeBuffer>(request, "resultCountBuffer"),
                        new World.LORRIVEXInstanceRaycastCandidate { candidateData = creature.stableIndex | (uint)faction << 16, candidateHeadPos = head });
                Frames(1);
            }
        }

        [Fact]
        public void Attack()
        {
            Creatures.Start();
            int attacks = 0;
            Scene.Get<CommandService>().onAttackCommand += () => attacks++;
            Handle child = Creatures.Of(Scene.ChildTemplate)[0];
            Creatures.Place(child, new Vector3(0.5f, Scene.GroundHeight, 4.5f));

            // E goes down and up while the child is hovered, with hovered frames before and after,
            // so the press lands on it.
            FramesHovering(3, child, Faction.PASSIVE);
            Keyboard.current.SetKey(Key.E, true);
            FramesHovering(1, child, Faction.PASSIVE);
            Keyboard.current.SetKey(Key.E, false);
            FramesHovering(2, child, Faction.PASSIVE);

            // One attack command takes every wolf. The wolves and the target all show the
            // ATTACKING icon, stored one above its enum value.
            Assert.Equal(1, attacks);
            Assert.Empty(FreeWolves());
            foreach (Handle wolf in Creatures.Of(Scene.WolfTemplate))
                Assert.Equal((int)ScreenIcon.ATTACKING + 1, Creatures.Info(wolf).screenIconIndex);
            Assert.Equal((int)ScreenIcon.ATTACKING + 1, Creatures.Info(child).screenIconIndex);
        }

        [Fact]
        public void StationWork()
        {
            Creatures.Start();
            var parts = World.buildPartManager;
            // The bed's template index is looked up from Scene.Bed rather than assumed.
            parts.CreateBuildPart(parts.GetTemplateIndex(Scene.Bed), new Vector3Int(0, 1, 3), BuildPart.Rotation.R_0);
            // Looking down 26 puts the cursor on the bed at (0, 1, 3), and E sends one creature to
            // it.
            LookDown(26f);
            Press(Key.E);

            // The closest free creature is sent to the bed's one slot.
            Handle worker = Assert.Single(Creatures.Of(Scene.WolfTemplate).Except(FreeWolves()));
            var stations = new List<LORRIVEXStation>();
            // A sphere of radius 2 around the middle of the bed's cell finds exactly this one
            // station.
            LORRIVEXStation.GetStationsInSphere(new Vector3(0.5f, 1f, 3.5f), 2f, stations);
            LORRIVEXStation bed = Assert.Single(stations);
            Assert.NotEqual(255, Creatures.Info(worker).flowFieldIndex);

            // It walks there (the movement kernel's part) and takes the slot.
            Creatures.Place(worker, bed.Position);
            // Once the worker is placed on the station, the wait ends when it holds a slot. It
            // takes slot 0, leaving no slot free.
            UntilDone(() => bed.TryGetSlotIndex(worker, out _), 300);
            Assert.True(bed.TryGetSlotIndex(worker, out int slot) && slot == 0);
            Assert.Equal(0, bed.AvailableSlotCount);
        }

        // A log on the ground 4 m ahead of the player.
        private static RigidTransform Log() => UnityEngine.Object.Instantiate(Scene.Tree.onChopped[0].prefab, new Vector3(0.5f, 1.5f, 4.5f), Quaternion.identity).GetComponent<RigidTransform>();

        [Fact]
        public void PickUpAndCarryDropOff()
        {
            Creatures.Start();
            var commands = Scene.Get<CommandService>();
            RigidTransform picked = null;
            int dropoffs = 0, delivered = 0;
            // picked records the log named in the pickup command; delivered counts completed
            // drop-offs.
            commands.onPickupCommand += r => picked = r;
            commands.onDropoffCommand += () => dropoffs++;
            commands.onDropoffCompleted += () => delivered++;
            RigidTransform log = Log();
            LookDown(17f);
            Frames(10);

            // Interact on the log: one creature is claimed for it and goes there.
            Press(Key.E);
            Assert.Same(log, picked);
            Handle worker = Assert.Single(Creatures.Of(Scene.WolfTemplate).Except(FreeWolves()));
            Assert.NotEqual(255, Creatures.Info(worker).flowFieldIndex);
            // Placed on the log, the worker picks it up; the wait ends once the log IsCarried.
            Creatures.Place(worker, log.position);
            UntilDone(() => log.IsCarried, 300);
            Assert.True(log.IsCarried);

            // A long press on the ground further on sets the drop-off; the carrier takes the log there.
            Mouse.current.AddDelta(new Vector2(0f, 70f));
            Frames(1);
            // The +70 y delta undoes 7 of LookDown's degrees, at its 10 units per degree, so the
            // cursor moves further out. The 30-frame E is the long press that sets the drop-off.
            Press(Key.E, 30);
            Assert.Equal(1, dropoffs);
            // Placed at (0.5, 1, 10.5), the carrier reaches the drop-off. Once the log is
            // delivered it is no longer carried, and the worker is free again.
            Creatures.Place(worker, new Vector3(0.5f, 1f, 10.5f));
            UntilDone(() => delivered > 0, 300);
            Assert.Equal(1, delivered);
            Assert.False(log.IsCarried);
            Assert.Contains(worker, FreeWolves());
        }

        [Fact]
        public void CommandOwnership()
        {
            Creatures.Start();
            Handle[] wolves = Creatures.Of(Scene.WolfTemplate);
            RigidTransform log = Log();
            LookDown(17f);
            Press(Key.F);
            // F makes every wolf follow; following keeps the followers' flow field index for
            // comparison.
            byte following = Creatures.Info(wolves[0]).flowFieldIndex;
            Assert.Empty(FreeWolves());

            // A pickup takes its worker from the followers: the worker now follows the pickup's path, the rest still follow.
            Frames(10);
            // The pickup's worker leaves the followers but stays owned, so no wolf is free.
            // Grouping by flow field index gives exactly two groups: the followers with all but
            // one wolf, and the worker alone.
            Press(Key.E);
            Frames(2);
            Assert.Empty(FreeWolves());
            var byField = wolves.GroupBy(w => Creatures.Info(w).flowFieldIndex).ToDictionary(g => g.Key, g => g.ToArray());
            Assert.Equal(2, byField.Count);
            Assert.Equal(wolves.Length - 1, byField[following].Length);
            Handle worker = Assert.Single(byField.First(p => p.Key != following).Value);

            // Stopping the follow frees the followers only.
            Press(Key.F);
            Assert.Equal(new HashSet<Handle>(wolves.Where(w => w != worker)), new HashSet<Handle>(FreeWolves()));
        }
    }
}
