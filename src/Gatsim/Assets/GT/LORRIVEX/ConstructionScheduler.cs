/*
 * Runs one construction command at a time. The ghost under the camera ray and each known ghost
 * within _maxDistanceFromSource of it get a GhostPlan of remaining material counts. AssignJobs
 * matches each open unit to the closest free matching rigid, sends the job to a worker already
 * carrying that rigid, or batches it for new workers. Delivery callbacks count units down and
 * build a ghost when its counts reach zero. When no plans remain, Follow takes the agents back.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Auto build: Interact on a ghost build part starts a construction command for it and the ghosts
    /// near it. Each material a ghost still needs becomes a PickupJobHandle that PickupWorkerScheduler
    /// runs (claim workers, carry the closest free material to the ghost); a delivered material is
    /// used up, and once a ghost has all its materials it is built.
    /// </summary>
    public sealed class ConstructionScheduler
    {
        private readonly PickupWorkerScheduler _pickup;
        private readonly Camera _camera;
        private readonly AudioGroup _commandAudio;
        private readonly float _reachDistance;
        private readonly float _maxDistanceFromSource;
        private readonly float _ghostRefreshTime;
        private readonly List<GhostPlan> _plans = new();
        /// <summary>
        /// Filled only from onGhostCreated, so it holds only the ghosts created after
        /// SubscribeToGhosts first found a manager.
        /// </summary>
        private readonly List<GhostBuildPartManager.GhostBuildPart> _knownGhosts = new();
        private GhostBuildPartManager _ghostManager;
        /// <summary>
        /// Set while a command runs: the position of the ghost that started it.
        /// RefreshGhostsIfNeeded, ResumeAfterDeletedGhost and FinishIfIdle act only while it has a
        /// value.
        /// </summary>
        private Vector3? _source;
        private float _nextRefreshTime;
        /// <summary>
        /// Set by OnGhostGone when a planned ghost disappears; ResumeAfterDeletedGhost clears it
        /// and reassigns the jobs.
        /// </summary>
        private bool _ghostDeleted;

        public FollowController Follow { get; set; }
        public Vector3? SourceHudPosition => _source;

        // What one ghost of the command still needs, and the jobs carrying it there.
        private sealed class GhostPlan
        {
            public GhostBuildPartManager.GhostBuildPart ghost;
            /// <summary>
            /// Units still to deliver per material. Entries are removed when their count reaches
            /// zero, so an empty dictionary means the ghost can be built.
            /// </summary>
            public readonly Dictionary<ConstructionMaterial, int> remaining = new();
            /// <summary>
            /// One entry per unit currently assigned to a pickup job.
            /// </summary>
            public readonly List<Delivery> deliveries = new();
        }

        private sealed class Delivery
        {
            public PickupJobHandle job;
            public ConstructionMaterial material;
            public RigidTransform rigid;
        }

        public ConstructionScheduler(
            PickupWorkerScheduler pickup,
            Camera camera,
            AudioGroup commandAudio,
            float reachDistance,
            float maxDistanceFromSource,
            float ghostRefreshTime)
        {
            _pickup = pickup;
            _camera = camera;
            _commandAudio = commandAudio;
            _reachDistance = reachDistance;
            _maxDistanceFromSource = maxDistanceFromSource;
            _ghostRefreshTime = ghostRefreshTime;
            // Subscribes now if the ghost manager already exists; otherwise
            // TryStartConstructionCommand tries again.
            SubscribeToGhosts();
        }

        public bool TryStartConstructionCommand()
        {
            SubscribeToGhosts();
            // A command needs a camera, the ghost manager and a registered pickup command
            // behavior.
            if (_camera == null || _ghostManager == null ||
                World.lorrivexCommandManager?.GetCommand<LORRIVEXPickupBehavior>() == null)
            {
                return false;
            }

            Transform view = _camera.transform;
            if (!_ghostManager.GetGhostBuildPart(view.position, view.forward, _reachDistance, out GhostBuildPartManager.GhostBuildPart ghost) ||
                ghost == null)
            {
                return false;
            }

            Vector3 source = ghost.position;
            _source = source;
            // AddPlan skips ghosts that already have a plan. A second Interact therefore extends a
            // running command, and the clicked ghost is not added twice when it also appears in
            // _knownGhosts.
            AddPlan(ghost);
            for (int i = 0; i < _knownGhosts.Count; i++)
            {
                if (Vector3.Distance(_knownGhosts[i].position, source) <= _maxDistanceFromSource)
                {
                    AddPlan(_knownGhosts[i]);
                }
            }

            // The loop runs backwards because Build removes plans from _plans. Ghosts without
            // requirements are built right away.
            for (int i = _plans.Count - 1; i >= 0; i--)
            {
                if (_plans[i].remaining.Count == 0)
                {
                    Build(_plans[i]);
                }
            }

            AssignJobs();
            CommandAudio.Play(_commandAudio);
            return true;
        }

        public void RefreshGhostsIfNeeded()
        {
            // Refreshes only while a command runs, and no sooner than the time AssignJobs last
            // set.
            if (!_source.HasValue || Time.time < _nextRefreshTime)
            {
                return;
            }

            AssignJobs();
        }

        public void ResumeAfterDeletedGhost()
        {
            if (!_ghostDeleted)
            {
                return;
            }

            _ghostDeleted = false;
            if (_source.HasValue)
            {
                // FinishIfIdle runs after reassigning, so a command whose remaining ghosts are all
                // gone hands its workers back to Follow.
                AssignJobs();
                FinishIfIdle();
            }
        }

        /// <summary>Follow takes the workers: they keep what they carry, without the construction jobs.</summary>
        public void CancelForFollow()
        {
            // Detaching comes before Clear. After Clear, the plans whose deliveries could still
            // receive callbacks are no longer in _plans.
            _pickup.DetachAllJobs();
            Clear();
        }

        public void ClearForWorldLoad()
        {
            _pickup.DetachAllJobs();
            Clear();
        }

        private void Clear()
        {
            // _knownGhosts and the event subscriptions are kept; only the command state is reset.
            _plans.Clear();
            _source = null;
            _ghostDeleted = false;
        }

        private void SubscribeToGhosts()
        {
            if (_ghostManager != null || World.ghostBuildPartManager == null)
            {
                return;
            }

            _ghostManager = World.ghostBuildPartManager;
            // These handlers stay attached. _ghostManager is set once, so a later
            // World.ghostBuildPartManager is not picked up.
            _ghostManager.onGhostCreated += ghost => _knownGhosts.Add(ghost);
            _ghostManager.onGhostRemoved += OnGhostGone;
            _ghostManager.onGhostConstructed += OnGhostGone;
        }

        private void AddPlan(GhostBuildPartManager.GhostBuildPart ghost)
        {
            if (FindPlan(ghost) != null)
            {
                return;
            }

            var plan = new GhostPlan { ghost = ghost };
            ConstructionRequirement[] requirements = ghost.buildPart != null ? ghost.buildPart.constructionRequirements : null;
            for (int i = 0; requirements != null && i < requirements.Length; i++)
            {
                if (requirements[i] != null && requirements[i].amount > 0)
                {
                    // TryGetValue yields 0 for a material not yet seen, so requirements repeating
                    // a material add up: 2 wood plus 3 wood gives 5.
                    plan.remaining.TryGetValue(requirements[i].req, out int amount);
                    plan.remaining[requirements[i].req] = amount + requirements[i].amount;
                }
            }

            _plans.Add(plan);
        }

        private GhostPlan FindPlan(GhostBuildPartManager.GhostBuildPart ghost)
        {
            for (int i = 0; i < _plans.Count; i++)
            {
                if (_plans[i].ghost == ghost)
                {
                    return _plans[i];
                }
            }

            return null;
        }

        private void OnGhostGone(GhostBuildPartManager.GhostBuildPart ghost)
        {
            _knownGhosts.Remove(ghost);
            GhostPlan plan = FindPlan(ghost);
            if (plan == null)
            {
                return;
            }

            _plans.Remove(plan);
            // The list is copied and cleared before cancelling, so OnCancelled's Remove finds
            // nothing. The plan is already out of _plans, so if it was the last one, OnCancelled
            // requeues the carried rigid.
            Delivery[] deliveries = plan.deliveries.ToArray();
            plan.deliveries.Clear();
            for (int i = 0; i < deliveries.Length; i++)
            {
                _pickup.CancelWorkersForJob(deliveries[i].job, LORRIVEXGoToAndAct.FailReason.NullTarget);
            }

            // Build removes its plan before constructing, so a ghost built by this scheduler
            // returns early above and never sets this flag.
            _ghostDeleted = true;
        }

        private void AssignJobs()
        {
            // Refreshes are at least 0.1 s apart, even when _ghostRefreshTime is zero or negative.
            _nextRefreshTime = Time.time + Mathf.Max(0.1f, _ghostRefreshTime);
            var used = new HashSet<RigidTransform>();
            for (int p = 0; p < _plans.Count; p++)
            {
                List<Delivery> deliveries = _plans[p].deliveries;
                for (int i = deliveries.Count - 1; i >= 0; i--)
                {
                    // A job whose worker never started (or was stopped) is open again.
                    if (!_pickup.IsJobMaterialAssigned(deliveries[i].job, deliveries[i].rigid))
                    {
                        deliveries.RemoveAt(i);
                        continue;
                    }

                    // Rigids of live deliveries are marked used so the matching below cannot
                    // target them again.
                    used.Add(deliveries[i].rigid);
                }
            }

            var activePickups = new List<RigidTransform>();
            // Rigids carried by workers without a job are also candidates and are searched after
            // the managed ones.
            _pickup.CollectUnassignedCarryingRigids(activePickups);
            var materials = new List<RigidTransform>();
            var jobs = new List<PickupJobHandle>();
            for (int p = 0; p < _plans.Count; p++)
            {
                GhostPlan plan = _plans[p];
                foreach (KeyValuePair<ConstructionMaterial, int> need in plan.remaining)
                {
                    // Only units not already on their way get new jobs: a need of 5 with 2 live
                    // deliveries opens 3.
                    int open = need.Value - CountDeliveries(plan, need.Key);
                    for (int n = 0; n < open; n++)
                    {
                        RigidTransform rigid = FindClosestMaterial(need.Key, plan.ghost.position, activePickups, used);
                        if (rigid == null)
                        {
                            // No free rigid of this material is left. The remaining units wait for
                            // a later refresh.
                            break;
                        }

                        used.Add(rigid);
                        // The delivery joins the plan before any worker takes it. If no worker
                        // starts it, the next AssignJobs drops it through IsJobMaterialAssigned.
                        Delivery delivery = CreateDelivery(plan, need.Key, rigid);
                        // A rigid already being carried goes to its current worker. If attaching
                        // fails, it joins the batch for new workers like the others.
                        if (activePickups.Contains(rigid) && _pickup.TryAttachJobToActiveWorker(rigid, delivery.job))
                        {
                            continue;
                        }

                        materials.Add(rigid);
                        jobs.Add(delivery.job);
                    }
                }
            }

            if (materials.Count > 0)
            {
                // The two lists are filled in step, so materials[i] is the rigid for jobs[i].
                _pickup.TryClaimNewWorkersForJobs(materials, jobs);
            }
        }

        private static int CountDeliveries(GhostPlan plan, ConstructionMaterial material)
        {
            int count = 0;
            for (int i = 0; i < plan.deliveries.Count; i++)
            {
                if (plan.deliveries[i].material == material)
                {
                    count++;
                }
            }

            return count;
        }

        private RigidTransform FindClosestMaterial(
            ConstructionMaterial material,
            Vector3 position,
            List<RigidTransform> activePickups,
            HashSet<RigidTransform> used)
        {
            RigidTransform best = null;
            float bestDistance = float.MaxValue;
            RigidTransformManager rigids = World.rigidTransformManager;
            int managedCount = rigids != null ? rigids.Count : 0;
            // One index runs over both sources: below managedCount it is a manager index, and from
            // managedCount on, i minus managedCount indexes activePickups.
            for (int i = 0; i < managedCount + activePickups.Count; i++)
            {
                RigidTransform rigid = null;
                if (i >= managedCount)
                {
                    rigid = activePickups[i - managedCount];
                }
                else if (!rigids.TryGetManagedRigid(i, out rigid) || rigid == null || rigid.IsCarried ||
                         activePickups.Contains(rigid))
                {
                    // Carried rigids are skipped, and so are rigids also in activePickups, so
                    // those are checked only once, in the second range.
                    continue;
                }

                // A candidate must be of the needed material, unused, not queued, have a command
                // shape, and need an agent count that is not blocked.
                if (rigid == null || rigid.SelfMaterial != material || used.Contains(rigid) || _pickup.IsQueued(rigid) ||
                    rigid.CommandShape == LORRIVEXPickupBehavior.CommandShape.None ||
                    _pickup.IsAgentCountBlocked(LORRIVEXPickupBehavior.RequiredAgents(rigid.CommandShape)))
                {
                    continue;
                }

                // Squared distance is enough for picking the nearest and avoids a square root.
                float distance = (rigid.position - position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    best = rigid;
                    bestDistance = distance;
                }
            }

            return best;
        }

        private Delivery CreateDelivery(GhostPlan plan, ConstructionMaterial material, RigidTransform rigid)
        {
            // The drop-off target is the ghost's world position, reached within a radius of 2.
            var delivery = new Delivery
            {
                material = material,
                rigid = rigid,
                job = new PickupJobHandle
                {
                    CarryIcon = ScreenIcon.CONSTRUCTING,
                    DropoffPosition = plan.ghost.position,
                    DropoffGoalRadius = 2
                }
            };
            // The callbacks capture this plan and delivery, so they act on them even after other
            // plans are added or removed.
            delivery.job.OnDelivered = delivered => OnDelivered(plan, delivery, delivered);
            delivery.job.OnCancelled = (cancelled, requeue) => OnCancelled(plan, delivery, cancelled, requeue);
            plan.deliveries.Add(delivery);
            return delivery;
        }

        private void OnDelivered(GhostPlan plan, Delivery delivery, RigidTransform rigid)
        {
            // A delivery no longer in its plan, because the ghost is gone or the delivery was
            // dropped, is ignored and its rigid is not consumed.
            if (!plan.deliveries.Remove(delivery))
            {
                return;
            }

            // One delivered rigid counts as one unit: a count of 3 becomes 2, and a count of 1
            // removes the entry.
            ConsumeMaterial(rigid);
            if (plan.remaining.TryGetValue(delivery.material, out int amount))
            {
                if (amount <= 1)
                {
                    plan.remaining.Remove(delivery.material);
                }
                else
                {
                    plan.remaining[delivery.material] = amount - 1;
                }
            }

            if (plan.remaining.Count == 0)
            {
                Build(plan);
            }
            else
            {
                // Claims that failed before may succeed now that a worker is free.
                _nextRefreshTime = 0f;
            }
        }

        private void OnCancelled(GhostPlan plan, Delivery delivery, RigidTransform rigid, bool requeue)
        {
            plan.deliveries.Remove(delivery);
            // A carried rigid is handed back to the pickup queue only when no plan remains at all.
            if (requeue && rigid != null && _plans.Count == 0)
            {
                // It was carried for a ghost that is gone: hand it to the pickup queue for a drop-off.
                _pickup.EnqueueRigid(rigid);
            }
        }

        private static void ConsumeMaterial(RigidTransform rigid)
        {
            if (rigid == null)
            {
                return;
            }

            RigidTransformManager rigids = World.rigidTransformManager;
            // Rigids known to the manager are removed through it; any other rigid's GameObject is
            // destroyed.
            if (rigids != null && rigids.TryGetManagedIndex(rigid, out _))
            {
                rigids.Remove(rigid);
            }
            else
            {
                Object.Destroy(rigid.gameObject);
            }
        }

        private void Build(GhostPlan plan)
        {
            // The plan is removed before constructing, so the onGhostConstructed callback into
            // OnGhostGone finds no plan and cancels no workers.
            _plans.Remove(plan);
            _ghostManager?.ConstructGhostBuildPart(plan.ghost);
            FinishIfIdle();
        }

        private void FinishIfIdle()
        {
            // Returns while ghosts remain, or when no command is running, which makes repeated
            // calls after the end harmless.
            if (_plans.Count > 0 || !_source.HasValue)
            {
                return;
            }

            // Every ghost of the command is built or gone: the workers go back to follow.
            _source = null;
            Follow?.StartFollowingAvailableAgents();
        }
    }
}
