/*
 * Scene tests of creature path finding, hunger, sight and combat that drive the engine frame by
 * frame. The Creatures helpers build the scene with a fixed seed and wait for spawning to settle.
 * They then place creatures, read instance info back from its GPU buffer, and use reflection to
 * reach private shaders and buffers. The tests write the records and counts a kernel would append,
 * run one or more frames so the CPU side reads them back, and check the outcome. That outcome is
 * the flow field uploaded for a path request, clamped hunger and health deltas, a hunt started by
 * sight, or an attack session that ends when its target is eaten.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LORRIVEX.Example;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace LORRIVEX.Tests
{
    /// <summary>Shared by the creature and command tests: creatures placed as the movement kernel would, their info, kernel readbacks fed.</summary>
    internal static class Creatures
    {
        /// <summary>
        /// Resolves the template to its index, then returns every handle registered under that
        /// index.
        /// </summary>
        public static Handle[] Of(Template template) => World.lorrivex.GetAllHandlesByTemplate(World.lorrivex.GetTemplateIndex(template));

        /// <summary>
        /// The matrix is a pure translation, so placing a creature also resets its rotation and
        /// scale to identity.
        /// </summary>
        public static void Place(Handle handle, Vector3 position)
            => World.lorrivex.SetInstanceMatrix(handle, Matrix4x4.Translate(position), true, true, true);

        /// <summary>Builds the scene (fixed seed), runs frames until the creatures have spawned, then settles them.</summary>
        public static void Start()
        {
            // A fixed seed makes spawning repeat exactly from run to run.
            UnityEngine.Random.InitState(1);
            Scene.Build();
            // Stops once the instance count has held steady, above one, for 10 frames in a row, or
            // after 60 frames; any change resets the streak. If the last spawn happens during
            // frame 12, frames 13 to 22 each add to the streak, and the loop ends after frame 22.
            for (int frame = 0, stable = 0; frame < 60 && stable < 10; frame++)
            {
                int count = World.lorrivex.instanceCount;
                EngineLoop.RunFrame();
                stable = count == World.lorrivex.instanceCount && count > 1 ? stable + 1 : 0;
            }
            Settle();
            // One more frame runs after Settle, so each test starts from a frame that has already
            // taken in the settled positions and info.
            EngineLoop.RunFrame();
        }

        // Every creature on the ground with fresh info (the relayout kernel would have kept it): the player at the
        // centre cell, the others in rows south of it.
        private static void Settle()
        {
            foreach (LORRIVEXTemplateEntry entry in World.lorrivex.GetTemplateEntries())
            {
                Handle[] handles = Of(entry.template);
                for (int i = 0; i < handles.Length; i++)
                {
                    // Clears each creature's flow field and restores its template's faction and
                    // start health.
                    World.lorrivex.SetInstanceInfo(handles[i], new LORRIVEXInstanceInfo(LORRIVEX.nullFlowFieldIndex, entry.template.faction, Vector3.zero, 0, entry.template.startHealth));
                    // The player goes to (0.5, ground, 0.5); the others go along x from -4.5 by
                    // index, in a row 2 further south per faction value. For example, i = 0 with
                    // faction 1 lands at (-4.5, ground, -5.5).
                    Place(handles[i], entry.template == Scene.PlayerTemplate ? new Vector3(0.5f, Scene.GroundHeight, 0.5f)
                        : new Vector3(i - 4.5f, Scene.GroundHeight, -3.5f - 2 * (int)entry.template.faction));
                }
            }
        }

        /// <summary>
        /// Asks the ownership service for up to 100 wolves that no command holds; tests check
        /// membership to see whether a given wolf is free.
        /// </summary>
        public static Handle[] FreeWolves() => World.commandOwnershipService.ClaimUnoccupiedAgents(World.lorrivex.GetTemplateRanges(Scene.WolfTemplate), 100);

        public static LORRIVEXInstanceInfo Info(Handle handle)
        {
            // Reads back the whole info buffer and indexes it by the handle's resolved position,
            // not by its stable index.
            var infos = new LORRIVEXInstanceInfo[World.lorrivex.instanceCount];
            World.lorrivex.GetInstanceInfoBuffer().GetData(infos);
            return infos[World.lorrivex.ResolveHandle(handle)];
        }

        public static T Field<T>(object owner, string name)
        {
            // Walks up the type chain with DeclaredOnly, so private fields declared on base
            // classes are found too; if no type declares the name, it throws
            // MissingFieldException.
            for (Type t = owner.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null) return (T)f.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>What a kernel would append: the records, and their number in the count buffer read back next frame.</summary>
        public static void Append<T>(ComputeBuffer append, ComputeBuffer count, params T[] records) where T : struct
        {
            // The count goes into its own buffer because the reader takes the record number from
            // there on the next frame, not from the append buffer's size.
            append.SetData(records);
            count.SetData(new[] { (uint)records.Length });
        }

        /// <summary>The cells and flows NavManager last handed to the flow field kernel.</summary>
        public static Dictionary<Vector3Int, Vector3Int> UploadedFlowField()
        {
            var shader = Field<ComputeShader>(World.navManager, "flowFieldShader");
            int insert = shader.FindKernel("InsertFlows");
            // The readback uses _FlowEntryCount to size it, so only the valid entries bound to the
            // InsertFlows kernel are read.
            int count = (int)shader.GetValue(Shader.PropertyToID("_FlowEntryCount"));
            var cells = new int3[count];
            var flows = new float3[count];
            ((ComputeBuffer)shader.GetValue(insert, Constants.flowInputCellsID)).GetData(cells, 0, 0, count);
            ((ComputeBuffer)shader.GetValue(insert, Constants.flowInputFlowsWithPackedEndingsID)).GetData(flows, 0, 0, count);
            var field = new Dictionary<Vector3Int, Vector3Int>();
            for (int i = 0; i < count; i++)
                field[new Vector3Int(cells[i].x, cells[i].y, cells[i].z)] = new Vector3Int((int)Math.Sign(flows[i].x), 0, (int)Math.Sign(flows[i].z));
            return field;
        }

        /// <summary>Follows the flow field from a cell, one side step at a time, until it leaves the field.</summary>
        public static List<Vector3Int> Walk(Dictionary<Vector3Int, Vector3Int> field, Vector3Int from)
        {
            var path = new List<Vector3Int> { from };
            // Stops when the cell has no flow or the path reaches 100 cells, so a loop in the
            // field cannot hang the test.
            while (field.TryGetValue(path[^1], out Vector3Int flow) && path.Count < 100)
            {
                // A diagonal flow (a smoothed corner): the one of its two steps that stays in the field.
                Vector3Int alongX = path[^1] + new Vector3Int(flow.x, 0, 0);
                // With no z flow, it steps along x; with no x flow, along z. For a diagonal, x is
                // taken if that cell is in the field, otherwise z. From (5, 1, 3) with flow (-1,
                // 0, 1), it goes to (4, 1, 3) if that cell is present, else to (5, 1, 4).
                path.Add(flow.z == 0 || flow.x != 0 && field.ContainsKey(alongX) ? alongX : path[^1] + new Vector3Int(0, 0, flow.z));
            }
            return path;
        }
    }

    public class CreatureTests : EngineTest
    {
        /// <summary>
        /// Start and end share a row eight cells apart, so a straight walk from start to end visits
        /// 9 cells.
        /// </summary>
        private static readonly Vector3Int s_end = new Vector3Int(2, 1, 3);
        private static readonly Vector3Int s_start = new Vector3Int(10, 1, 3);

        private static FloodPathRequest RequestPath(Vector3Int end, Handle agent, out FlowField ready)
        {
            FlowField field = null;
            // The callback stores the flow field once it is ready; the request is for the single
            // wolf.
            FloodPathRequest request = World.navManager.CreateFloodPathRequest(end, 1, 2, f => field = f);
            request.AssignAgents(new[] { agent });
            // Waits until the field has arrived, no task is running and the coarse search stage is
            // over.
            UntilDone(() => field != null && !request.IsTaskRunning && request.state != FloodPathRequest.State.COARSE_SEARCH);
            ready = field;
            return request;
        }

        private static Handle PlacedWolf()
        {
            Creatures.Start();
            Handle wolf = Creatures.Of(Scene.WolfTemplate)[0];
            // The wolf stands in the centre of the start cell.
            Creatures.Place(wolf, s_start + new Vector3(0.5f, 0f, 0.5f));
            return wolf;
        }

        [Fact]
        public void FindAPath()
        {
            Handle wolf = PlacedWolf();
            FloodPathRequest request = RequestPath(s_end, wolf, out FlowField ready);

            // The request's flow field id is private, so it is read by reflection; the wolf's info
            // must point at that id.
            Assert.Equal(Creatures.Field<byte>(request, "flowFieldId"), Creatures.Info(wolf).flowFieldIndex);
            Assert.Equal(FloodPathRequest.State.SUCCESS, request.state);
            var field = Creatures.UploadedFlowField();
            // The field handed back must hold exactly as many cells as were uploaded to the
            // kernel.
            Assert.Equal(field.Count, ready.count);
            List<Vector3Int> path = Creatures.Walk(field, s_start);
            // The walk must end within one cell of the goal, use no more cells than the straight
            // line, and stay on walkable surfaces.
            Assert.InRange(((Vector3)(path[^1] - s_end)).magnitude, 0f, 1f);
            Assert.True(path.Count <= 9);
            Assert.All(path, cell => Assert.True(World.navManager.IsWalkableSurface(cell)));
        }

        [Fact]
        public void PathSearchGoesRoundWallsAndFailsForAnEndItCannotReach()
        {
            Handle wolf = PlacedWolf();
            // A wall between x = 5 and x = 6 from z = -2 to z = 6.
            for (int z = -2; z <= 6; z++)
                World.navManager.AddPrevent(new BuildPart.NavEdge(new Vector3Int(5, 1, z), Side.RIGHT));
            // One frame lets the new nav edges take effect before the search starts.
            Frames(1);

            FloodPathRequest request = RequestPath(s_end, wolf, out _);
            List<Vector3Int> path = Creatures.Walk(Creatures.UploadedFlowField(), s_start);
            Assert.InRange(((Vector3)(path[^1] - s_end)).magnitude, 0f, 1f);
            // More than 12 cells means the path went round an end of the wall instead of straight
            // through.
            Assert.True(path.Count > 12);
            for (int i = 1; i < path.Count; i++)
                Assert.False(path[i].z >= -2 && path[i].z <= 6 && Math.Min(path[i].x, path[i - 1].x) == 5 && Math.Max(path[i].x, path[i - 1].x) == 6);
            request.Dispose();
            // Disposing the request sets the wolf's flow field index back to 255.
            Assert.Equal(255, Creatures.Info(wolf).flowFieldIndex);

            // The end walled in on all four sides: no way there, and no flow field.
            Vector3Int pen = new Vector3Int(2, 1, 12);
            foreach (Side side in new[] { Side.FRONT, Side.RIGHT, Side.BACK, Side.LEFT })
                World.navManager.AddPrevent(new BuildPart.NavEdge(pen, side));
            Frames(1);
            // With the end sealed, the search fails, and the field it returns has no cells.
            Assert.Equal(FloodPathRequest.State.FAILURE, RequestPath(pen, wolf, out FlowField ready).state);
            Assert.Equal(0, ready.count);
        }

        [Fact]
        public void Hunger()
        {
            Creatures.Start();
            var hunger = Scene.Get<LORRIVEXHungerBehavior>();
            var shader = Creatures.Field<ComputeShader>(hunger, "hungerShader");
            bool raised = false;
            // The flag is set by the hunger event and ends the frame loop below.
            hunger.onHungerIncreased += () => raised = true;

            // The day runs from 6 to 18 o'clock in ten minutes: a moment before lunch (10 o'clock) it is 200 s in.
            typeof(DayManager).GetField("timer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(World.dayManager, 199.95f);
            // Runs at most 10 frames for the day timer to pass 200 s and raise the hunger event.
            for (int i = 0; i < 10 && !raised; i++) EngineLoop.RunFrame();
            Assert.True(raised);
            int increment = shader.FindKernel("IncrementHunger");
            LORRIVEXTemplateEntry wolves = World.lorrivex.GetTemplateEntries()[World.lorrivex.GetTemplateIndex(Scene.WolfTemplate)];
            // The increment kernel must work on the instance info buffer and only on the wolf
            // template's range of indices.
            Assert.Same(World.lorrivex.GetInstanceInfoBuffer(), shader.GetValue(increment, Constants.lorrivexInstanceInfoID));
            Assert.Equal(wolves.startIndex, shader.GetValue(Shader.PropertyToID("_TemplateStart")));
            Assert.Equal(wolves.count, shader.GetValue(Shader.PropertyToID("_TemplateCount")));

            // The HUD asks how many of the player's faction are hungry; the count kernel's answer comes back next frame.
            int count = shader.FindKernel("CountHungry");
            // The count kernel is filtered to the player's faction.
            Assert.Equal((int)Faction.PLAYER, shader.GetValue(Constants.factionFilterID));
            ((ComputeBuffer)shader.GetValue(count, Constants.hungryCountID)).SetData(new uint[] { 2 });
            Frames(1);
            var entry = Creatures.Field<LORRIVEXStateDisplayEntry>(Scene.Get<LORRIVEXStateDisplayUI>(), "_hungerEntry");
            Assert.Equal("2", Creatures.Field<TMPro.TMP_Text>(entry, "progressText").text);
        }

        [Fact]
        public void HungerAndHealthDeltasStayWithinTheirLimits()
        {
            Creatures.Start();
            Handle wolf = Creatures.Of(Scene.WolfTemplate)[0];
            var results = new List<LORRIVEXUtilities.InfoDeltaResult>();
            // Three hunger deltas and then one health delta go to the same wolf, and each result
            // is added to the list.
            foreach (int delta in new[] { 20, -3, -20 })
                World.lorrivexUtilities.ApplyHungerDelta(wolf, delta, results.Add);
            World.lorrivexUtilities.ApplyHealthDelta(Vector3.zero, wolf, -40, results.Add);
            World.lorrivex.DeleteInstance(wolf);
            Frames(1);
            // The wolf has been deleted, so this fifth request uses a stale handle and must report
            // failure.
            World.lorrivexUtilities.ApplyHungerDelta(wolf, 1, results.Add);
            Frames(1);

            // Starting from 0, hunger is held within 0 to 15: +20 gives 15, -3 gives 12, and -20
            // takes only 12 to reach 0. Health -40 takes only the start health, ending at 0.
            Assert.Equal(new[] { 15, -3, -12, -(int)Scene.WolfTemplate.startHealth }, results.GetRange(0, 4).ConvertAll(r => r.effectiveDelta));
            Assert.Equal(new[] { 15, 12, 0, 0 }, results.GetRange(0, 4).ConvertAll(r => r.currentValue));
            // Each result carries the wolf's hostile faction.
            Assert.All(results.GetRange(0, 4), r => Assert.Equal(Faction.HOSTILE, r.faction));
            Assert.False(results[4].requestSucceeded);
        }

        private static void FeedSight(Handle source, Handle target, byte hunger)
        {
            var sight = World.lorrivexSightBehavior;
            // Waits up to 10 frames for a readback to be pending, so the record lands in the
            // buffer pair that will be read next.
            UntilDone(() => Creatures.Field<bool>(sight, "_newOtherReadbackPending"), 10);
            int read = Creatures.Field<int>(sight, "_newOtherReadbackBufferIndex");
            Creatures.Append(Creatures.Field<ComputeBuffer[]>(sight, "_newOtherSeenAppendBuffers")[read], Creatures.Field<ComputeBuffer[]>(sight, "_newOtherSeenCountBuffers")[read],
                new LORRIVEXSightBehavior.SightChange
                {
                    handlesPacked = source.stableIndex | (uint)target.stableIndex << 16,
                    sourceInfo = (uint)Faction.HOSTILE << 16 | (uint)hunger << 19,
                    epoch = 1,
                });
            // Two frames let the readback arrive and be handled.
            Frames(2);
        }

        [Fact]
        public void SightAndAutonomy()
        {
            Creatures.Start();
            var sight = World.lorrivexSightBehavior;
            var shader = Creatures.Field<ComputeShader>(sight, "behaviorShader");
            Handle wolf = Creatures.Of(Scene.WolfTemplate)[0];
            Handle child = Creatures.Of(Scene.ChildTemplate)[0];
            var seen = new List<LORRIVEXSightBehavior.SightChange>();
            sight.onSightChange += batch => seen.AddRange(batch.changes);
            // Only handles added here are checked for sight.
            sight.Add(new[] { wolf });

            // A wolf that is not hungry lets what it sees be.
            FeedSight(wolf, child, 0);
            // The agent list bound to CheckSeesOther packs each agent's stable index into the high
            // 16 bits and its resolved index into the low bits.
            var agents = new uint[Creatures.Field<HashSet<Handle>>(sight, "_handles").Count];
            ((ComputeBuffer)shader.GetValue(shader.FindKernel("CheckSeesOther"), Constants.agentPhysicalIndicesID)).GetData(agents);
            Assert.Contains((uint)wolf.stableIndex << 16 | World.lorrivex.ResolveHandle(wolf), agents);
            // Exactly one change has been seen so far, and it targets the child.
            Assert.Equal(child, Assert.Single(seen).targetHandle);
            // A wolf with no hunger starts no hunt, so it stays free.
            Assert.Contains(wolf, Creatures.FreeWolves());

            // A hungry one hunts it, and calls the pack.
            FeedSight(wolf, child, (byte)LORRIVEXHungerBehavior.HungerReactMin);
            Assert.Equal(2, seen.Count);
            Assert.DoesNotContain(wolf, Creatures.FreeWolves());
            // The pack alert targets the child's stable index.
            Assert.Equal((int)child.stableIndex, shader.GetValue(Constants.alertTargetStableIndexID));
            var combat = Scene.Get<LORRIVEXDumbCombatBehavior>();
            var combatShader = Creatures.Field<ComputeShader>(combat, "combatShader");
            var sources = new uint[1];
            ((ComputeBuffer)combatShader.GetValue(combatShader.FindKernel("DumbCombat"), Constants.sourcePhysicalIndicesID)).GetData(sources);
            // The combat kernel's single source is the wolf's resolved index.
            Assert.Equal(World.lorrivex.ResolveHandle(wolf), sources[0]);
        }

        // The layout of a combat kernel event: source | type << 16, target | faction << 16, the source's head.
        private struct CombatEvent
        {
            /// <summary>
            /// The field order fixes the byte layout written raw into the append buffer.
            /// </summary>
            public int packed;
            public uint target;
            public Vector3 head;
        }

        private static void FeedCombat(int type, Handle source, Handle target, Faction faction)
        {
            var combat = Scene.Get<LORRIVEXDumbCombatBehavior>();
            Creatures.Append(Creatures.Field<ComputeBuffer>(combat, "_combatEventAppendBuffer"), Creatures.Field<ComputeBuffer>(combat, "_combatEventCountBuffer"),
                new CombatEvent { packed = source.stableIndex | type << 16, target = target.stableIndex | (uint)faction << 16 });
            // Two frames let the event be read back and handled.
            Frames(2);
        }

        private static void FeedAnimationEvent(string name, Handle source, Handle target)
        {
            var animation = World.lorrivexAnimationManager;
            Creatures.Append(Creatures.Field<ComputeBuffer>(animation, "triggeredAnimationEventsAppend"), Creatures.Field<ComputeBuffer>(animation, "triggeredAnimationEventsCountBuffer"),
                new TriggeredAnimationEventGPU { eventAndSource = LORRIVEXAnimationManager.GetAnimationEventId(name) | (uint)source.stableIndex << 16, lookTarget = target.stableIndex });
            // Three frames let the event be read back and acted on.
            Frames(3);
        }

        [Fact]
        public void Combat()
        {
            Creatures.Start();
            var combat = Scene.Get<LORRIVEXDumbCombatBehavior>();
            Handle wolf = Creatures.Of(Scene.WolfTemplate)[0];
            Handle[] children = Creatures.Of(Scene.ChildTemplate);
            Handle[] ready = null;
            int stopped = 0;
            // Gives the wolf hunger 10, so consuming later has some hunger to bring back to 0.
            World.lorrivexUtilities.ApplyHungerDelta(wolf, 10);
            AttackSession session = combat.Attack(new[] { wolf }, children[0], null, (_, agents) => ready = agents, _ => stopped++, CommandOwnershipKind.AutonomousAttack);
            // The ready callback has already run when Attack returns, with the wolf as its only
            // agent.
            Assert.Equal(new[] { wolf }, ready);
            Frames(1);

            // The kernel reports a blow: the attack animation starts, and its "attack" event hurts the target.
            FeedCombat(1, wolf, children[0], Faction.PASSIVE);
            Assert.True(combat.IsAttackEventValid(wolf, children[0]));
            FeedAnimationEvent("attack", wolf, children[0]);
            // One attack event takes one point of health.
            Assert.Equal(Scene.ChildTemplate.startHealth - 1, Creatures.Info(children[0]).health);

            // "consume" eats it and stills the hunger; the kernel then reports the target gone and the session ends.
            FeedAnimationEvent("consume", wolf, children[0]);
            // Consuming deletes the child, so its handle is no longer valid.
            Assert.False(World.lorrivex.IsHandleValid(children[0]));
            Assert.Equal(0, Creatures.Info(wolf).hunger);
            // The gone report ends the session once, and the wolf returns to the free pool.
            FeedCombat(0, wolf, children[0], Faction.PASSIVE);
            Assert.Equal(1, stopped);
            Assert.True(session.IsStopped);
            Assert.Contains(wolf, Creatures.FreeWolves());
        }
    }
}
