/*
 * Runs a step-by-step gameplay tutorial: it listens to player, hand, command, build-menu and
 * ghost-build events, decides which single step to show in a message panel, and saves its progress
 * with the world. Event handlers either request a step with ActivateTutorial, complete the step on
 * screen with CompleteTutorial, or complete any requested step with CompleteRequestedTutorial.
 * Each of these ends in RefreshTutorialVisibility, which picks the step to display from the
 * completed and requested sets, the current tool and the cursor state. Nothing is completed or
 * shown until the opening prompt is accepted, or until StartTutorial or a loaded save sets the
 * started and accepted flags. The requested set and the active step are not saved; after a load
 * they are rebuilt from later events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    /// <summary>
    /// Tutorial progress lives in the fields below and is persisted through the world save section
    /// that RegisterWorldSerialization sets up.
    /// </summary>
    public class TutorialManager : MonoBehaviour, IWorldSerializationParticipant
    {
        /// <summary>
        /// Key for this component's save section; SaveWorldSerialization and LoadWorldSerialization
        /// must keep the same byte layout under it.
        /// </summary>
        private const string WorldSerializationSectionId = "tutorial.progress";

        [Header("UI")]
        [SerializeField] private GameObject messageContainer;
        [SerializeField] private TMPro.TMP_Text message;
        [SerializeField] private TMPro.TMP_Text miniTitle;
        [SerializeField] private Image sprite;
        [SerializeField] private TMPro.TMP_Text key_held_text;
        [SerializeField] private TMPro.TMP_Text key_text;

        [Header("Tutorial Data")]
        [SerializeField] private TutorialData tutorialData;
        /// <summary>
        /// Steps that are done for good: ActivateTutorial ignores them, GetStatus reports them
        /// first, and they are the only step list written to the save.
        /// </summary>
        private readonly HashSet<TutorialEnum> completedTutorials = new();
        /// <summary>
        /// Steps that game events have asked for but that are not finished. Tool steps are shown
        /// only if they are in this set; general steps are shown by order alone.
        /// </summary>
        private readonly HashSet<TutorialEnum> requestedTutorials = new();
        /// <summary>
        /// Every axe given an onTreeChopped handler, kept so UnsubscribeGameplayEvents can detach
        /// each one.
        /// </summary>
        private readonly List<AxeTool> subscribedAxeTools = new();
        /// <summary>
        /// General steps are shown strictly in this order, whatever has been requested. With FOLLOW
        /// and UNFOLLOW done, GRAB is shown next, and a THROW event is ignored until THROW itself
        /// becomes the active step.
        /// </summary>
        private static readonly TutorialEnum[] GeneralTutorialOrder =
        {
            TutorialEnum.FOLLOW,
            TutorialEnum.UNFOLLOW,
            TutorialEnum.GRAB,
            TutorialEnum.HOLSTER_RIGHT,
            TutorialEnum.UNHOLSTER_RIGHT,
            TutorialEnum.THROW,
            TutorialEnum.COMMAND_GO_TO,
            TutorialEnum.SCROLL_TOOL
        };
        /// <summary>
        /// The order gives priority among the requested steps for the equipped axe;
        /// GetCurrentToolTutorial returns the first one that is not yet completed.
        /// </summary>
        private static readonly TutorialEnum[] AxeTutorialOrder =
        {
            TutorialEnum.AXE_PICKUP,
            TutorialEnum.AUTO_BUILD,
            TutorialEnum.AXE_DROPOFF
        };
        private static readonly TutorialEnum[] BlueprintTutorialOrder =
        {
            TutorialEnum.BLUEPRINT_MENU,
            TutorialEnum.BLUEPRINT_ROTATE,
            TutorialEnum.BLUEPRINT_MARK,
            TutorialEnum.BLUEPRINT_DELETE
        };
        private static readonly TutorialEnum[] MalletTutorialOrder =
        {
            TutorialEnum.MALLET_PICKUP,
            TutorialEnum.MALLET_SCROLL,
            TutorialEnum.MALLET_CONSTRUCT
        };
        /// <summary>
        /// Offered only after every non-optional step other than ATTACK is complete;
        /// GetNextGeneralTutorial adds it to the requested set at that point.
        /// </summary>
        private static readonly TutorialEnum[] LateTutorialOrder =
        {
            TutorialEnum.ATTACK
        };
        /// <summary>
        /// The step currently on screen. CompleteTutorial accepts only this id, and GetStatus
        /// reports it as ACTIVE.
        /// </summary>
        private TutorialEnum? activeTutorial;
        /// <summary>
        /// Pending one-frame subscription; OnDisable stops it so events are never attached to a
        /// disabled component.
        /// </summary>
        private Coroutine subscriptionRoutine;
        /// <summary>
        /// The subscribed* references keep the exact instances handlers were attached to, so
        /// unsubscribing detaches from them even if the World fields have changed since.
        /// </summary>
        private PlayerController subscribedPlayerController;
        private HandService subscribedHandService;
        private CommandService subscribedCommandService;
        private AutonomyManager subscribedAutonomyManager;
        private BuildPartUI subscribedBuildPartUI;
        private GhostBuildPartManager subscribedGhostBuildPartManager;
        private BlueprintTool subscribedBlueprintTool;
        /// <summary>
        /// Carry state from the previous OnHandCarryChanged call, so GRAB completes only when
        /// carrying goes from false to true.
        /// </summary>
        private bool wasHandCarrying;
        private bool hasMarkedBuildPlan;
        /// <summary>
        /// Ghosts created minus ghosts removed, floored at zero; hasMarkedBuildPlan and
        /// secondBuildPlanReady are derived from it.
        /// </summary>
        private int markedBuildPlanCount;
        private bool firstBuildPlanPlaced;
        private bool treeChopped;
        private bool manualConstructionCompleted;
        /// <summary>
        /// True once manual construction is done while at least one ghost is marked. AUTO_BUILD is
        /// requested and completed only when it is true.
        /// </summary>
        private bool secondBuildPlanReady;
        /// <summary>
        /// The three prompt flags are saved. Both accepted and started are needed before any step
        /// is completed or shown.
        /// </summary>
        private bool promptHandled;
        private bool tutorialAccepted;
        private bool tutorialStarted;
        /// <summary>
        /// The last step that played the display sound, so refreshes that redraw the same step stay
        /// silent.
        /// </summary>
        private TutorialEnum? lastAudioTutorial;
        /// <summary>
        /// Makes the hunger hint a one-time message; this flag is not part of the save section.
        /// </summary>
        private bool displayedEatTutorial;

        public bool PromptHandled => promptHandled;
        public bool TutorialAccepted => tutorialAccepted;
        public bool TutorialStarted => tutorialStarted;
        public TutorialEnum? ActiveTutorial => activeTutorial;

        /// <summary>
        /// A null serializer is ignored. Otherwise this component registers its save and load
        /// routines under the section key.
        /// </summary>
        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            if (serializer == null)
            {
                return;
            }

            serializer.Register(
                WorldSerializationSectionId,
                this,
                1000,
                SaveWorldSerialization,
                LoadWorldSerialization);
        }

        /// <summary>
        /// The panel starts hidden; it only appears once RefreshTutorialVisibility finds a step to
        /// show.
        /// </summary>
        private void Awake()
        {
            EnsureSerializedData();
            SetVisible(false);
        }

        private void OnValidate()
        {
            EnsureSerializedData();
        }

        /// <summary>
        /// The prompt coroutine starts here, not in OnEnable, so re-enabling the component does not
        /// ask the question again.
        /// </summary>
        private void Start()
        {
            EnsureSerializedData();

            StartCoroutine(InitializeTutorial());
        }

        /// <summary>
        /// The cursor listener is attached at once, while gameplay events are attached one frame
        /// later. The null check stops a second enable from starting a second subscription routine.
        /// </summary>
        private void OnEnable()
        {
            PlayerController.showCursor.onUpdate += OnCursorVisibilityChanged;
            if (subscriptionRoutine == null)
            {
                subscriptionRoutine = StartCoroutine(SubscribeOnNextFrame());
            }
        }

        /// <summary>
        /// Teardown mirrors OnEnable: stop the pending subscription, re-allow tool cycling on the
        /// controller, detach every handler and hide the panel.
        /// </summary>
        private void OnDisable()
        {
            if (subscriptionRoutine != null)
            {
                StopCoroutine(subscriptionRoutine);
                subscriptionRoutine = null;
            }

            PlayerController.showCursor.onUpdate -= OnCursorVisibilityChanged;

            subscribedPlayerController?.SetAllowCyclingTools(true);
            UnsubscribeGameplayEvents();
            SetVisible(false);
        }

        /// <summary>
        /// The field is cleared before subscribing, so a later OnDisable does not try to stop a
        /// routine that has already finished.
        /// </summary>
        private IEnumerator SubscribeOnNextFrame()
        {
            yield return null;

            subscriptionRoutine = null;
            SubscribeGameplayEvents();
        }

        /// <summary>
        /// Unsubscribing first makes repeated calls safe: each handler ends up attached at most
        /// once per source. Every source is read from World and skipped when null.
        /// </summary>
        private void SubscribeGameplayEvents()
        {
            UnsubscribeGameplayEvents();

            subscribedPlayerController = World.playerController;
            if (subscribedPlayerController != null)
            {
                subscribedPlayerController.SetAllowCyclingTools(true);
                subscribedPlayerController.onToolSelected += OnToolSelected;
                subscribedPlayerController.onToolScrolled += OnToolScrolled;
                // Each axe in the tool list gets the tree-chopped handler; a blueprint tool is
                // kept in a single field for its rotate event.
                IReadOnlyList<Tool> tools = subscribedPlayerController.Tools;
                if (tools is not null)
                {
                    for (int index = 0; index < tools.Count; index++)
                    {
                        if (tools[index] is AxeTool axeTool)
                        {
                            axeTool.onTreeChopped += OnTreeChopped;
                            subscribedAxeTools.Add(axeTool);
                        }
                        else if (tools[index] is BlueprintTool blueprintTool)
                        {
                            subscribedBlueprintTool = blueprintTool;
                            blueprintTool.onRotated += OnBlueprintRotated;
                        }
                    }
                }
            }

            subscribedHandService = PlayerController.hand;
            if (subscribedHandService != null)
            {
                subscribedHandService.onHandCarryChanged += OnHandCarryChanged;
                subscribedHandService.onHolsterChanged += OnHolsterChanged;
                subscribedHandService.onThrowCompleted += OnThrowCompleted;
                subscribedHandService.onGrabAvailableChange += OnGrabAvailableChange;
                // Seeding the carry state means an item already held at subscribe time is not
                // counted as a new grab.
                wasHandCarrying = subscribedHandService.IsHandCarrying;
                // Replays the current grab candidate, so the hunger hint can appear without
                // waiting for the candidate to change.
                OnGrabAvailableChange(subscribedHandService.CurrentAvailableCandidate);
            }

            subscribedCommandService = World.commandService;
            if (subscribedCommandService != null)
            {
                // The autonomy manager supplies the hunger template lists checked in
                // OnGrabAvailableChange.
                subscribedAutonomyManager = subscribedCommandService.AutonomyManager;
                subscribedCommandService.onQuickFollowStarted += OnQuickFollowStarted;
                subscribedCommandService.onFollowStopped += OnFollowStopped;
                subscribedCommandService.onGoToCommand += OnGoToCommand;
                subscribedCommandService.onPickupCommand += OnPickupCommand;
                subscribedCommandService.onDropoffCommand += OnDropoffCommand;
                subscribedCommandService.onDropoffCompleted += OnDropoffCompleted;
                subscribedCommandService.onAttackCommand += OnAttackCommand;
                subscribedCommandService.onAutoBuildCommand += OnAutoBuildCommand;
            }

            // Falls back to a scene search that includes inactive objects when World has no build
            // part UI.
            subscribedBuildPartUI = World.buildPartUI ?? FindAnyObjectByType<BuildPartUI>(FindObjectsInactive.Include);
            if (subscribedBuildPartUI != null)
            {
                subscribedBuildPartUI.onBuildMenuOpened += OnBuildMenuOpened;
                subscribedBuildPartUI.onBuildPartSelected += OnBuildPartSelected;
            }

            subscribedGhostBuildPartManager = World.ghostBuildPartManager;
            if (subscribedGhostBuildPartManager != null)
            {
                subscribedGhostBuildPartManager.onGhostCreated += OnGhostCreated;
                subscribedGhostBuildPartManager.onGhostRemoved += OnGhostRemoved;
                subscribedGhostBuildPartManager.onGhostConstructed += OnGhostConstructed;
            }
        }

        /// <summary>
        /// Every source is null-checked, then all references are cleared, so IsCurrentTool and
        /// HasCarriedLog return false until the next subscription.
        /// </summary>
        private void UnsubscribeGameplayEvents()
        {
            if (subscribedPlayerController != null)
            {
                subscribedPlayerController.onToolSelected -= OnToolSelected;
                subscribedPlayerController.onToolScrolled -= OnToolScrolled;
            }

            for (int index = 0; index < subscribedAxeTools.Count; index++)
            {
                // Unity's overloaded null check also skips axes that were destroyed after
                // subscription.
                if (subscribedAxeTools[index] != null)
                {
                    subscribedAxeTools[index].onTreeChopped -= OnTreeChopped;
                }
            }
            subscribedAxeTools.Clear();

            if (subscribedBlueprintTool != null)
            {
                subscribedBlueprintTool.onRotated -= OnBlueprintRotated;
            }
            subscribedBlueprintTool = null;

            if (subscribedHandService != null)
            {
                subscribedHandService.onHandCarryChanged -= OnHandCarryChanged;
                subscribedHandService.onHolsterChanged -= OnHolsterChanged;
                subscribedHandService.onThrowCompleted -= OnThrowCompleted;
                subscribedHandService.onGrabAvailableChange -= OnGrabAvailableChange;
            }

            if (subscribedCommandService != null)
            {
                subscribedCommandService.onQuickFollowStarted -= OnQuickFollowStarted;
                subscribedCommandService.onFollowStopped -= OnFollowStopped;
                subscribedCommandService.onGoToCommand -= OnGoToCommand;
                subscribedCommandService.onPickupCommand -= OnPickupCommand;
                subscribedCommandService.onDropoffCommand -= OnDropoffCommand;
                subscribedCommandService.onDropoffCompleted -= OnDropoffCompleted;
                subscribedCommandService.onAttackCommand -= OnAttackCommand;
                subscribedCommandService.onAutoBuildCommand -= OnAutoBuildCommand;
            }

            if (subscribedBuildPartUI != null)
            {
                subscribedBuildPartUI.onBuildMenuOpened -= OnBuildMenuOpened;
                subscribedBuildPartUI.onBuildPartSelected -= OnBuildPartSelected;
            }

            if (subscribedGhostBuildPartManager != null)
            {
                subscribedGhostBuildPartManager.onGhostCreated -= OnGhostCreated;
                subscribedGhostBuildPartManager.onGhostRemoved -= OnGhostRemoved;
                subscribedGhostBuildPartManager.onGhostConstructed -= OnGhostConstructed;
            }

            subscribedPlayerController = null;
            subscribedHandService = null;
            subscribedCommandService = null;
            subscribedAutonomyManager = null;
            subscribedBuildPartUI = null;
            subscribedGhostBuildPartManager = null;
        }

        private void OnQuickFollowStarted()
        {
            CompleteTutorial(TutorialEnum.FOLLOW);
        }

        private void OnFollowStopped()
        {
            CompleteTutorial(TutorialEnum.UNFOLLOW);
        }

        private void OnGoToCommand()
        {
            CompleteTutorial(TutorialEnum.COMMAND_GO_TO);
        }

        /// <summary>
        /// A scroll completes SCROLL_TOOL only while it is the active step. Landing on the
        /// blueprint requests its menu step, and landing on the mallet runs the staged mallet
        /// requests, then MALLET_CONSTRUCT once MALLET_SCROLL is done.
        /// </summary>
        private void OnToolScrolled(Tool oldTool, Tool newTool)
        {
            CompleteTutorial(TutorialEnum.SCROLL_TOOL);

            if (newTool != null && newTool.toolEnum == Tool.ToolEnum.BLUEPRINT)
            {
                ActivateTutorial(TutorialEnum.BLUEPRINT_MENU);
            }

            if (newTool != null && newTool.toolEnum == Tool.ToolEnum.MALLET)
            {
                RequestMalletConstructionTutorials();
                CompleteRequestedTutorial(TutorialEnum.MALLET_SCROLL);
                if (IsCompleted(TutorialEnum.MALLET_SCROLL))
                {
                    ActivateTutorial(TutorialEnum.MALLET_CONSTRUCT);
                }
            }
        }

        /// <summary>
        /// Same tool reactions as scrolling, but SCROLL_TOOL is not completed. The refresh at the
        /// end always runs, because a new tool changes which tool steps may be shown.
        /// </summary>
        private void OnToolSelected(Tool oldTool, Tool newTool)
        {
            if (newTool != null && newTool.toolEnum == Tool.ToolEnum.BLUEPRINT)
            {
                ActivateTutorial(TutorialEnum.BLUEPRINT_MENU);
            }

            if (newTool != null && newTool.toolEnum == Tool.ToolEnum.MALLET)
            {
                RequestMalletConstructionTutorials();
                CompleteRequestedTutorial(TutorialEnum.MALLET_SCROLL);
                if (IsCompleted(TutorialEnum.MALLET_SCROLL))
                {
                    ActivateTutorial(TutorialEnum.MALLET_CONSTRUCT);
                }
            }

            RefreshTutorialVisibility();
        }

        /// <summary>
        /// Reacts only when carrying starts. With a log in hand after the tree is chopped and the
        /// first plan is placed, and before manual construction, the mallet steps are requested.
        /// Otherwise, once THROW is done, HOLSTER_RIGHT is requested.
        /// </summary>
        private void OnHandCarryChanged()
        {
            bool isHandCarrying = subscribedHandService != null && subscribedHandService.IsHandCarrying;
            if (isHandCarrying && !wasHandCarrying)
            {
                CompleteTutorial(TutorialEnum.GRAB);
                if (HasCarriedLog() && IsPreparationComplete && !manualConstructionCompleted)
                {
                    RequestMalletConstructionTutorials();
                }
                else if (IsCompleted(TutorialEnum.THROW)
                         && !IsCompleted(TutorialEnum.HOLSTER_RIGHT))
                {
                    ActivateTutorial(TutorialEnum.HOLSTER_RIGHT);
                }
            }

            wasHandCarrying = isHandCarrying;
        }

        /// <summary>
        /// Shows the hunger hint once per session, and only for a valid candidate that the hand
        /// service reports as hovering one of the autonomy manager's attack-if-hungry or
        /// eat-if-hungry templates. The two messages go to the prompt UI one after the other.
        /// </summary>
        private void OnGrabAvailableChange(HandService.GrabCandidateData candidate)
        {
            if (displayedEatTutorial
                || !candidate.IsValid
                || subscribedHandService == null
                || subscribedAutonomyManager == null
                || World.promptUI == null
                || !subscribedHandService.IsHoveringTemplate(
                    subscribedAutonomyManager.TemplatesToAttackIfHungry,
                    subscribedAutonomyManager.TemplatesToEatIfHungry))
            {
                return;
            }

            displayedEatTutorial = true;
            World.promptUI.ShowMessage("Press E to attack.");
            World.promptUI.ShowMessage("Release commands to let them eat.");
        }

        /// <summary>
        /// Holstering completes HOLSTER_RIGHT and unholstering completes UNHOLSTER_RIGHT, each only
        /// while that step is active.
        /// </summary>
        private void OnHolsterChanged(bool holstered)
        {
            CompleteTutorial(holstered
                ? TutorialEnum.HOLSTER_RIGHT
                : TutorialEnum.UNHOLSTER_RIGHT);
        }

        /// <summary>
        /// Throws reported as not actually thrown do not count.
        /// </summary>
        private void OnThrowCompleted(bool actuallyThrown)
        {
            if (actuallyThrown)
            {
                CompleteTutorial(TutorialEnum.THROW);
            }
        }

        /// <summary>
        /// AXE_PICKUP needs both a chopped tree and a placed first plan. Whichever happens second
        /// requests it: this handler when the plan came first, OnGhostCreated when the tree came
        /// first.
        /// </summary>
        private void OnTreeChopped()
        {
            treeChopped = true;
            if (firstBuildPlanPlaced)
            {
                ActivateTutorial(TutorialEnum.AXE_PICKUP);
            }
            RefreshTutorialVisibility();
        }

        /// <summary>
        /// Only a log picked up with the axe equipped counts. After that, a ready second plan leads
        /// to AUTO_BUILD; otherwise the mallet sequence is requested.
        /// </summary>
        private void OnPickupCommand(RigidTransform rigid)
        {
            if (rigid == null
                || rigid.SelfMaterial != ConstructionMaterial.LOG
                || !IsCurrentTool(Tool.ToolEnum.AXE))
            {
                return;
            }

            CompleteRequestedTutorial(TutorialEnum.AXE_PICKUP);
            if (secondBuildPlanReady)
            {
                ActivateTutorial(TutorialEnum.AUTO_BUILD);
            }
            else
            {
                RequestMalletConstructionTutorials();
            }
        }

        /// <summary>
        /// AXE_DROPOFF is requested only after AXE_PICKUP is complete, with the axe in hand, and
        /// after both preparation steps.
        /// </summary>
        private void OnDropoffCommand()
        {
            if (IsPreparationComplete
                && IsCompleted(TutorialEnum.AXE_PICKUP)
                && IsCurrentTool(Tool.ToolEnum.AXE))
            {
                ActivateTutorial(TutorialEnum.AXE_DROPOFF);
            }
        }

        private void OnDropoffCompleted()
        {
            CompleteTutorial(TutorialEnum.AXE_DROPOFF);
        }

        private void OnBuildMenuOpened()
        {
            CompleteTutorial(TutorialEnum.BLUEPRINT_MENU);
        }

        /// <summary>
        /// Selecting a part requests the rotate step only after the menu step is complete; a null
        /// part is ignored.
        /// </summary>
        private void OnBuildPartSelected(BuildPart buildPart)
        {
            if (buildPart != null && IsCompleted(TutorialEnum.BLUEPRINT_MENU))
            {
                ActivateTutorial(TutorialEnum.BLUEPRINT_ROTATE);
            }
        }

        /// <summary>
        /// Rotations count only while ROTATE is on screen. Completing it then requesting MARK
        /// triggers two refreshes, and the second one shows MARK if the blueprint is still held.
        /// </summary>
        private void OnBlueprintRotated()
        {
            if (activeTutorial != TutorialEnum.BLUEPRINT_ROTATE)
            {
                return;
            }

            CompleteTutorial(TutorialEnum.BLUEPRINT_ROTATE);
            ActivateTutorial(TutorialEnum.BLUEPRINT_MARK);
        }

        /// <summary>
        /// Trace: the first ghost sets firstBuildPlanPlaced, requests AXE_PICKUP if a tree is
        /// already chopped, and returns. Later ghosts request AUTO_BUILD when manual construction
        /// is done, or else the mallet steps. Every ghost completes a requested BLUEPRINT_MARK.
        /// </summary>
        private void OnGhostCreated(GhostBuildPartManager.GhostBuildPart ghost)
        {
            markedBuildPlanCount++;
            hasMarkedBuildPlan = true;
            secondBuildPlanReady = manualConstructionCompleted;
            CompleteRequestedTutorial(TutorialEnum.BLUEPRINT_MARK);
            if (!firstBuildPlanPlaced)
            {
                firstBuildPlanPlaced = true;
                if (treeChopped)
                {
                    ActivateTutorial(TutorialEnum.AXE_PICKUP);
                }
                return;
            }
            if (manualConstructionCompleted)
            {
                ActivateTutorial(TutorialEnum.AUTO_BUILD);
            }
            else
            {
                RequestMalletConstructionTutorials();
            }
        }

        private void OnGhostRemoved(GhostBuildPartManager.GhostBuildPart ghost)
        {
            // Example: a count of 1 drops to 0, which clears hasMarkedBuildPlan and
            // secondBuildPlanReady. A removal at 0 keeps the count at 0.
            markedBuildPlanCount = Mathf.Max(0, markedBuildPlanCount - 1);
            hasMarkedBuildPlan = markedBuildPlanCount > 0;
            secondBuildPlanReady = manualConstructionCompleted && markedBuildPlanCount > 0;
            // A removal completes BLUEPRINT_DELETE only with the blueprint held, before manual
            // construction, and only if that step is the active one.
            if (IsCurrentTool(Tool.ToolEnum.BLUEPRINT) && !manualConstructionCompleted)
            {
                CompleteTutorial(TutorialEnum.BLUEPRINT_DELETE);
            }
            RefreshTutorialVisibility();
        }

        private void OnGhostConstructed(GhostBuildPartManager.GhostBuildPart ghost)
        {
            // Only a construction done with the mallet, while MALLET_CONSTRUCT is requested, marks
            // manual construction as complete. That in turn enables AUTO_BUILD if a plan is still
            // marked.
            if (IsCurrentTool(Tool.ToolEnum.MALLET)
                && requestedTutorials.Contains(TutorialEnum.MALLET_CONSTRUCT))
            {
                manualConstructionCompleted = true;
                secondBuildPlanReady = markedBuildPlanCount > 0;
                CompleteRequestedTutorial(TutorialEnum.MALLET_CONSTRUCT);
            }
        }

        private void OnAutoBuildCommand()
        {
            if (secondBuildPlanReady && activeTutorial == TutorialEnum.AUTO_BUILD)
            {
                CompleteTutorial(TutorialEnum.AUTO_BUILD);
            }
        }

        private void OnAttackCommand()
        {
            // ATTACK completes only when it is both shown and requested, which
            // GetNextGeneralTutorial arranges once every non-optional, non-attack step is
            // complete.
            if (AreAllNonAttackTutorialsComplete()
                && activeTutorial == TutorialEnum.ATTACK
                && requestedTutorials.Contains(TutorialEnum.ATTACK))
            {
                CompleteRequestedTutorial(TutorialEnum.ATTACK);
            }
        }

        private bool IsCurrentTool(Tool.ToolEnum toolEnum)
        {
            return subscribedPlayerController != null
                   && subscribedPlayerController.CurrentTool != null
                   && subscribedPlayerController.CurrentTool.toolEnum == toolEnum;
        }

        /// <summary>
        /// Scans every rigid the hand service reports as carried, and returns true at the first
        /// non-null log.
        /// </summary>
        private bool HasCarriedLog()
        {
            if (subscribedHandService == null)
            {
                return false;
            }

            List<RigidTransform> rigids = subscribedHandService.CollectAllCarriedRigids();
            for (int index = 0; index < rigids.Count; index++)
            {
                if (rigids[index] != null
                    && rigids[index].SelfMaterial == ConstructionMaterial.LOG)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both preparation facts must hold; they can arrive in either order.
        /// </summary>
        private bool IsPreparationComplete => treeChopped && firstBuildPlanPlaced;

        /// <summary>
        /// Walks every defined TutorialEnum value, skipping ATTACK and any step that tutorialData
        /// marks optional. An enum value with no step data counts as required.
        /// </summary>
        private bool AreAllNonAttackTutorialsComplete()
        {
            Array values = Enum.GetValues(typeof(TutorialEnum));
            for (int index = 0; index < values.Length; index++)
            {
                TutorialEnum tutorial = (TutorialEnum)values.GetValue(index);
                if (tutorial == TutorialEnum.ATTACK)
                {
                    continue;
                }
                TutorialData.TutorialStep step = tutorialData != null
                    ? tutorialData.GetStep(tutorial)
                    : null;
                if (step?.optional == true)
                {
                    continue;
                }
                if (!completedTutorials.Contains(tutorial))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Staged requests, run only after preparation, with a marked plan, and before manual
        /// construction. With no log in hand, only MALLET_PICKUP is requested. With a log,
        /// MALLET_SCROLL is requested too. With the mallet equipped, MALLET_PICKUP is completed and
        /// MALLET_CONSTRUCT is requested.
        /// </summary>
        private void RequestMalletConstructionTutorials()
        {
            if (!IsPreparationComplete
                || !hasMarkedBuildPlan
                || manualConstructionCompleted)
            {
                return;
            }

            if (!HasCarriedLog())
            {
                ActivateTutorial(TutorialEnum.MALLET_PICKUP);
                return;
            }

            ActivateTutorial(TutorialEnum.MALLET_PICKUP);
            ActivateTutorial(TutorialEnum.MALLET_SCROLL);
            if (!IsCurrentTool(Tool.ToolEnum.MALLET))
            {
                return;
            }

            CompleteRequestedTutorial(TutorialEnum.MALLET_PICKUP);
            if (!IsCompleted(TutorialEnum.MALLET_PICKUP))
            {
                return;
            }
            ActivateTutorial(TutorialEnum.MALLET_CONSTRUCT);
        }

        /// <summary>
        /// Waits one frame before deciding. If the prompt was already answered, for example by a
        /// loaded save, it resumes only an accepted and started tutorial. Without a prompt UI it
        /// only warns, and the tutorial stays off because promptHandled remains false.
        /// </summary>
        private IEnumerator InitializeTutorial()
        {
            yield return null;

            if (promptHandled)
            {
                if (tutorialAccepted && tutorialStarted)
                {
                    ResumeTutorial();
                }

                yield break;
            }

            if (World.promptUI == null)
            {
                Debug.LogWarning("[TutorialManager] Tutorial prompt could not be shown because PromptUI is missing.", this);
                yield break;
            }

            World.promptUI.Prompt(false, "Play Tutorial?", HandleTutorialPrompt);
        }

        /// <summary>
        /// Declining is recorded as handled and accepted=false, so neither this session's refreshes
        /// nor a save made afterwards will start the tutorial.
        /// </summary>
        private void HandleTutorialPrompt(bool accepted)
        {
            promptHandled = true;
            tutorialAccepted = accepted;

            if (!accepted)
            {
                return;
            }

            tutorialStarted = true;
            ResumeTutorial();
        }

        /// <summary>
        /// Bypasses the prompt by setting all three flags, then only requests the step. General
        /// ordering in RefreshTutorialVisibility still decides what appears.
        /// </summary>
        public void StartTutorial(TutorialEnum tutorialId)
        {
            EnsureSerializedData();

            promptHandled = true;
            tutorialAccepted = true;
            tutorialStarted = true;
            ActivateTutorial(tutorialId);
        }

        /// <summary>
        /// Completed takes precedence over active. A step that is requested but not shown reports
        /// NOT_STARTED.
        /// </summary>
        public TutorialStatus GetStatus(TutorialEnum tutorialId)
        {
            if (completedTutorials.Contains(tutorialId))
            {
                return TutorialStatus.COMPLETED;
            }
            if (activeTutorial == tutorialId)
            {
                return TutorialStatus.ACTIVE;
            }
            return TutorialStatus.NOT_STARTED;
        }

        public bool IsCompleted(TutorialEnum tutorialId) => completedTutorials.Contains(tutorialId);

        /// <summary>
        /// Completes only the step currently shown; requests for other steps remain in place.
        /// Completing clears activeTutorial, and the refresh picks the next step.
        /// </summary>
        public void CompleteTutorial(TutorialEnum tutorialId)
        {
            if (!tutorialStarted || !tutorialAccepted)
            {
                return;
            }

            if (completedTutorials.Contains(tutorialId))
            {
                return;
            }

            if (activeTutorial != tutorialId)
            {
                return;
            }

            requestedTutorials.Remove(tutorialId);
            completedTutorials.Add(tutorialId);

            if (activeTutorial == tutorialId)
            {
                activeTutorial = null;
            }

            RefreshTutorialVisibility();
        }

        /// <summary>
        /// Unlike CompleteTutorial, this needs the step to be requested rather than shown, so tool
        /// steps can finish while another step is on screen.
        /// </summary>
        private void CompleteRequestedTutorial(TutorialEnum tutorialId)
        {
            if (!tutorialStarted
                || !tutorialAccepted
                || completedTutorials.Contains(tutorialId)
                || !requestedTutorials.Contains(tutorialId))
            {
                return;
            }

            requestedTutorials.Remove(tutorialId);
            completedTutorials.Add(tutorialId);
            if (activeTutorial == tutorialId)
            {
                activeTutorial = null;
            }
            RefreshTutorialVisibility();
        }

        /// <summary>
        /// Only records the request, and does so even before the tutorial has started; the
        /// requested step is shown when a refresh selects it.
        /// </summary>
        public void ActivateTutorial(TutorialEnum tutorialId)
        {
            if (completedTutorials.Contains(tutorialId))
            {
                return;
            }

            requestedTutorials.Add(tutorialId);
            RefreshTutorialVisibility();
        }

        private void ResumeTutorial()
        {
            RefreshTutorialVisibility();
        }

        /// <summary>
        /// Tool cycling is re-allowed on every call. The panel is hidden while the cursor is
        /// visible or the tutorial is not running.
        /// </summary>
        private void RefreshTutorialVisibility()
        {
            subscribedPlayerController?.SetAllowCyclingTools(true);

            if (!tutorialStarted || !tutorialAccepted || PlayerController.showCursor.value)
            {
                SetVisible(false);
                return;
            }

            // An active tool step whose tool is no longer held is dropped, so the search below can
            // choose something else.
            if (activeTutorial.HasValue
                && IsToolTutorial(activeTutorial.Value)
                && !CanShowTutorial(activeTutorial.Value))
            {
                activeTutorial = null;
            }

            // Priority: before SCROLL_TOOL is complete, the next general step always wins. After
            // that, a requested step for the held tool comes first, then any remaining general or
            // late step. With none left, the panel hides.
            TutorialEnum? generalTutorial = GetNextGeneralTutorial();
            if (!IsCompleted(TutorialEnum.SCROLL_TOOL) && generalTutorial.HasValue)
            {
                SetActiveTutorial(generalTutorial.Value);
                return;
            }

            TutorialEnum? toolTutorial = GetCurrentToolTutorial();
            if (toolTutorial.HasValue)
            {
                SetActiveTutorial(toolTutorial.Value);
                return;
            }

            generalTutorial = GetNextGeneralTutorial();
            if (generalTutorial.HasValue)
            {
                SetActiveTutorial(generalTutorial.Value);
                return;
            }

            activeTutorial = null;
            SetVisible(false);
        }

        private void SetActiveTutorial(TutorialEnum tutorialId)
        {
            activeTutorial = tutorialId;
            ShowTutorial(tutorialId);
        }

        /// <summary>
        /// Uses the held tool's order and returns its first requested, uncompleted step. Tools
        /// outside the three mapped kinds have an empty order, so this returns null.
        /// </summary>
        private TutorialEnum? GetCurrentToolTutorial()
        {
            if (subscribedPlayerController == null || subscribedPlayerController.CurrentTool == null)
            {
                return null;
            }

            TutorialEnum[] order = GetToolTutorialOrder(subscribedPlayerController.CurrentTool.toolEnum);
            foreach (TutorialEnum tutorialId in order)
            {
                if (!completedTutorials.Contains(tutorialId)
                    && requestedTutorials.Contains(tutorialId))
                {
                    return tutorialId;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first uncompleted general step. Once all are done, it returns ATTACK only if
        /// every other required step is complete, and adds ATTACK to the requested set as a side
        /// effect.
        /// </summary>
        private TutorialEnum? GetNextGeneralTutorial()
        {
            for (int index = 0; index < GeneralTutorialOrder.Length; index++)
            {
                TutorialEnum tutorialId = GeneralTutorialOrder[index];
                if (!completedTutorials.Contains(tutorialId))
                {
                    return tutorialId;
                }
            }

            if (!AreAllNonAttackTutorialsComplete())
            {
                return null;
            }

            for (int index = 0; index < LateTutorialOrder.Length; index++)
            {
                TutorialEnum tutorialId = LateTutorialOrder[index];
                if (!completedTutorials.Contains(tutorialId))
                {
                    requestedTutorials.Add(tutorialId);
                    return tutorialId;
                }
            }

            return null;
        }

        /// <summary>
        /// Tools without a tutorial sequence get an empty array instead of null, so callers can
        /// loop over the result directly.
        /// </summary>
        private static TutorialEnum[] GetToolTutorialOrder(Tool.ToolEnum toolEnum)
        {
            switch (toolEnum)
            {
                case Tool.ToolEnum.AXE:
                    return AxeTutorialOrder;
                case Tool.ToolEnum.BLUEPRINT:
                    return BlueprintTutorialOrder;
                case Tool.ToolEnum.MALLET:
                    return MalletTutorialOrder;
                default:
                    return Array.Empty<TutorialEnum>();
            }
        }

        /// <summary>
        /// Lists exactly the ids that appear in the three tool order arrays; all other ids are
        /// treated as general.
        /// </summary>
        private static bool IsToolTutorial(TutorialEnum tutorialId)
        {
            return tutorialId is TutorialEnum.AXE_PICKUP
                or TutorialEnum.AXE_DROPOFF
                or TutorialEnum.AUTO_BUILD
                or TutorialEnum.BLUEPRINT_MENU
                or TutorialEnum.BLUEPRINT_ROTATE
                or TutorialEnum.BLUEPRINT_MARK
                or TutorialEnum.BLUEPRINT_DELETE
                or TutorialEnum.MALLET_PICKUP
                or TutorialEnum.MALLET_SCROLL
                or TutorialEnum.MALLET_CONSTRUCT;
        }

        /// <summary>
        /// General steps may show whenever the cursor is hidden. A tool step needs the matching
        /// tool in hand, and the default case returns false.
        /// </summary>
        private bool CanShowTutorial(TutorialEnum tutorialId)
        {
            if (PlayerController.showCursor.value)
            {
                return false;
            }
            if (!IsToolTutorial(tutorialId))
            {
                return true;
            }
            switch (tutorialId)
            {
                case TutorialEnum.AXE_PICKUP:
                case TutorialEnum.AXE_DROPOFF:
                case TutorialEnum.AUTO_BUILD:
                    return IsCurrentTool(Tool.ToolEnum.AXE);
                case TutorialEnum.BLUEPRINT_MENU:
                case TutorialEnum.BLUEPRINT_MARK:
                case TutorialEnum.BLUEPRINT_DELETE:
                case TutorialEnum.BLUEPRINT_ROTATE:
                    return IsCurrentTool(Tool.ToolEnum.BLUEPRINT);
                case TutorialEnum.MALLET_PICKUP:
                case TutorialEnum.MALLET_SCROLL:
                case TutorialEnum.MALLET_CONSTRUCT:
                    return IsCurrentTool(Tool.ToolEnum.MALLET);
                default:
                    return false;
            }
        }

        private void OnCursorVisibilityChanged()
        {
            RefreshTutorialVisibility();
        }

        private void SetVisible(bool visible)
        {
            if (messageContainer != null)
            {
                messageContainer.SetActive(visible);
            }
        }

        private void EnsureSerializedData()
        {
            tutorialData?.EnsureSerializedData();
        }

        /// <summary>
        /// Fills the text, then the sprite and key labels, before making the panel visible. A
        /// missing step entry leaves the panel as it was, and a step that cannot be shown now hides
        /// the panel.
        /// </summary>
        private void ShowTutorial(TutorialEnum tutorialId)
        {
            EnsureSerializedData();

            if (tutorialData == null)
            {
                return;
            }

            if (!CanShowTutorial(tutorialId))
            {
                SetVisible(false);
                return;
            }

            TutorialData.TutorialStep step = tutorialData.GetStep(tutorialId);
            if (step == null)
            {
                return;
            }

            if (message != null)
            {
                message.text = step.message;
            }

            if (miniTitle != null)
            {
                miniTitle.text = step.miniTitle;
            }

            // NONE is turned into null, so SetSprite clears the image and SetKeyText hides both
            // key labels.
            InputSprite? inputSprite = step.sprite == InputSprite.NONE
                ? null
                : step.sprite;
            SetSprite(inputSprite);
            SetKeyText(step, inputSprite);
            SetVisible(true);

            // The display sound plays only when the shown step changes; lastAudioTutorial is reset
            // on load, so the first step shown after a load plays it again.
            if (tutorialData.tutorialDisplayed != null
                && lastAudioTutorial != tutorialId)
            {
                World.soundManager?.PlayOneShot(tutorialData.tutorialDisplayed, 1f);
                lastAudioTutorial = tutorialId;
            }
        }

        /// <summary>
        /// The InputSprite value is used as an index into tutorialData.inputSprites. An index
        /// outside the array, or no value, leaves the image empty and disabled.
        /// </summary>
        private void SetSprite(InputSprite? spriteType)
        {
            Sprite nextSprite = null;
            if (spriteType.HasValue
                && tutorialData != null
                && tutorialData.inputSprites != null)
            {
                int index = (int)spriteType.Value;
                if (index >= 0 && index < tutorialData.inputSprites.Length)
                {
                    nextSprite = tutorialData.inputSprites[index];
                }
            }

            if (sprite != null)
            {
                sprite.sprite = nextSprite;
                sprite.enabled = nextSprite != null;

                // Sizes the layout to the sprite's rect: a 64x32 sprite sets the minimum and
                // preferred sizes to 64 and 32, and no sprite sets all four to 0 so the slot
                // collapses.
                var layoutElement = sprite.GetComponent<LayoutElement>();
                if (layoutElement != null)
                {
                    layoutElement.minWidth = nextSprite != null ? nextSprite.rect.width : 0f;
                    layoutElement.minHeight = nextSprite != null ? nextSprite.rect.height : 0f;
                    layoutElement.preferredWidth = nextSprite != null ? nextSprite.rect.width : 0f;
                    layoutElement.preferredHeight = nextSprite != null ? nextSprite.rect.height : 0f;
                }
            }
        }

        /// <summary>
        /// KEY_HOLD puts the step's key in the held label and KEY puts it in the plain label; any
        /// other value empties and hides both.
        /// </summary>
        private void SetKeyText(TutorialData.TutorialStep step, InputSprite? spriteType)
        {
            bool showHeldText = spriteType == InputSprite.KEY_HOLD;
            bool showKeyText = spriteType == InputSprite.KEY;

            if (key_held_text != null)
            {
                key_held_text.text = showHeldText ? step.key : string.Empty;
                key_held_text.gameObject.SetActive(showHeldText);
            }

            if (key_text != null)
            {
                key_text.text = showKeyText ? step.key : string.Empty;
                key_text.gameObject.SetActive(showKeyText);
            }
        }

        /// <summary>
        /// Layout after the magic: three bools, the marked plan count, three bools, the completed
        /// count, then one int per id. BinaryWriter writes bools as 1 byte and ints as 4, so two
        /// completed steps take 14 + 8 = 22 bytes. The stream is left open for the serializer.
        /// </summary>
        private IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            Tools.WriteSerializationMagic(writer, (byte)'T', (byte)'U', (byte)'T');
            writer.Write(promptHandled);
            writer.Write(tutorialAccepted);
            writer.Write(tutorialStarted);
            writer.Write(markedBuildPlanCount);
            writer.Write(firstBuildPlanPlaced);
            writer.Write(treeChopped);
            writer.Write(manualConstructionCompleted);
            writer.Write(completedTutorials.Count);
            foreach (TutorialEnum tutorialId in completedTutorials)
            {
                writer.Write((int)tutorialId);
            }
            yield break;
        }

        private IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                Tools.ReadSerializationMagic(
                    reader,
                    stream,
                    (byte)'T',
                    (byte)'U',
                    (byte)'T',
                    "tutorial section");

                // Every field is read into locals and validated first, so malformed data throws
                // before any live state is touched.
                bool loadedHandled = reader.ReadBoolean();
                bool loadedAccepted = reader.ReadBoolean();
                bool loadedStarted = reader.ReadBoolean();
                int loadedBuildPlanCount = reader.ReadInt32();
                bool loadedFirstBuildPlanPlaced = reader.ReadBoolean();
                bool loadedTreeChopped = reader.ReadBoolean();
                bool loadedManualConstruction = reader.ReadBoolean();
                int completedCount = reader.ReadInt32();
                int enumCount = Enum.GetValues(typeof(TutorialEnum)).Length;
                // Rejects counts that are negative, larger than the number of defined ids, or
                // larger than the bytes left in the stream.
                if (completedCount < 0
                    || completedCount > enumCount
                    || completedCount > stream.Length - stream.Position)
                {
                    throw new InvalidDataException("Invalid tutorial completion count.");
                }

                var loadedCompleted = new HashSet<TutorialEnum>();
                for (int index = 0; index < completedCount; index++)
                {
                    int rawTutorial = reader.ReadInt32();
                    // Ids that are not defined TutorialEnum values are rejected; repeated ids
                    // collapse into one entry of the set.
                    if (!Enum.IsDefined(typeof(TutorialEnum), rawTutorial))
                    {
                        throw new InvalidDataException("Tutorial section contains an invalid tutorial ID.");
                    }
                    loadedCompleted.Add((TutorialEnum)rawTutorial);
                }

                // The section must be consumed exactly, so a layout mismatch with
                // SaveWorldSerialization fails here.
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException("Tutorial section contains trailing data.");
                }

                promptHandled = loadedHandled;
                tutorialAccepted = loadedAccepted;
                tutorialStarted = loadedStarted;
                // Negative saved counts are floored to zero. hasMarkedBuildPlan and
                // secondBuildPlanReady are not stored; they are derived here the same way the
                // ghost handlers derive them.
                markedBuildPlanCount = Mathf.Max(0, loadedBuildPlanCount);
                hasMarkedBuildPlan = markedBuildPlanCount > 0;
                firstBuildPlanPlaced = loadedFirstBuildPlanPlaced;
                treeChopped = loadedTreeChopped;
                manualConstructionCompleted = loadedManualConstruction;
                secondBuildPlanReady = hasMarkedBuildPlan && manualConstructionCompleted;
                completedTutorials.Clear();
                foreach (TutorialEnum tutorialId in loadedCompleted)
                {
                    completedTutorials.Add(tutorialId);
                }
                // Requests, the active step and the audio marker are reset; game events and the
                // refresh below rebuild what is shown.
                requestedTutorials.Clear();
                activeTutorial = null;
                lastAudioTutorial = null;
                SetVisible(false);
            }

            // Only a tutorial that is both accepted and started is redrawn; otherwise the panel
            // stays hidden.
            if (tutorialStarted && tutorialAccepted)
            {
                ResumeTutorial();
            }
            yield break;
        }
    }
}
