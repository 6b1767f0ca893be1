/*
 * Keeps a player-faction status panel current: a "Children" total text plus a hungry entry and a
 * sleeping entry, each instantiated from a prefab only while its count is positive. OnEnable
 * subscribes to hunger, handle-deletion, instance-count, template-layout and station-assignment
 * events, then refreshes once; OnDisable unsubscribes and resets every counter and entry. Hungry
 * counts arrive through an asynchronous callback guarded by a pending flag and a version number,
 * while sleeping counts come from the station manager, or from a locally tracked handle set when
 * that manager is missing. Each refresh recomputes the not-sleeping count and raises
 * onAgentsNotSleepingCountChanged only when that count differs.
 */
using LORRIVEX;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXStateDisplayUI : MonoBehaviour
    {
        [SerializeField] Transform entriesContainer;
        [SerializeField] LORRIVEXStateDisplayEntry entryPrefab;
        [SerializeField] Sprite hungerThumbnail;
        [SerializeField] Sprite sleepingThumbnail;
        [SerializeField] Template playerTemplate;
        [SerializeField] LORRIVEXHungerBehavior hungerBehavior;

        // Text that displays the total number of player instances in the World.
        [SerializeField] TMP_Text totalCountText;

        LORRIVEXStateDisplayEntry _hungerEntry;
        LORRIVEXStateDisplayEntry _sleepingEntry;
        /// <summary>
        /// Only filled by OnStationAssignmentChange and read only as the sleeping count when
        /// World.lorrivexStationManager is null at refresh time.
        /// </summary>
        readonly HashSet<Handle> _sleepingPlayerHandles = new HashSet<Handle>();

        int _hungryTotal;
        /// <summary>
        /// At most one hungry-count request is outstanding; further requests while it is pending
        /// only set the queued flag.
        /// </summary>
        bool _hungryCountRequestPending;
        bool _hungryCountRefreshQueued;
        /// <summary>
        /// Captured by each request and bumped in OnDisable, so a callback from a request started
        /// before disabling sees a mismatch and is dropped.
        /// </summary>
        int _hungryCountRequestVersion;

        // "Children" panel state — count of player-template instances
        // and how many of them are not currently assigned to a sleeping station.
        int _totalPlayerCount;
        int _agentsNotSleepingCount;

        /// <summary>Fired whenever the count of player-faction agents that are NOT currently
        /// sleeping in a sleeping station changes. Hook up to scenario objectives (e.g.
        /// "everyone is asleep") to react as soon as the count flips to 0, instead of
        /// polling.</summary>
        public event Action<int> onAgentsNotSleepingCountChanged;

        /// <summary>
        /// Holds the value from the most recent RefreshDisplay, not a fresh computation.
        /// </summary>
        public int GetAgentsNotSleepingCount() => _agentsNotSleepingCount;

        void OnEnable()
        {
            if (hungerBehavior != null)
            {
                hungerBehavior.onHungerIncreased += OnHungerIncreased;
            }

            if (World.lorrivexUtilities != null)
                World.lorrivexUtilities.onHungerChanged += OnHungerChanged;

            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted += OnHandleDeleted;
                World.lorrivex.onLORRIVEXInstanceCountChanged += RefreshTotalPlayerCount;
                World.lorrivex.OnTemplateEntriesLayourChanged += RefreshTotalPlayerCount;
            }

            LORRIVEXStation.onStationAssignmentChange += OnStationAssignmentChange;
            // Both initial calls run after subscribing, so the panel is correct at enable time
            // instead of waiting for the first event.
            RefreshTotalPlayerCount();
            RequestHungryCount();
        }

        void OnDisable()
        {
            if (hungerBehavior != null)
            {
                hungerBehavior.onHungerIncreased -= OnHungerIncreased;
                // The bump sits inside the null check because RequestHungryCount returns early
                // without a behavior, so no request can be outstanding when it is null.
                _hungryCountRequestVersion++;
            }

            if (World.lorrivexUtilities != null)
                World.lorrivexUtilities.onHungerChanged -= OnHungerChanged;

            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted -= OnHandleDeleted;
                World.lorrivex.onLORRIVEXInstanceCountChanged -= RefreshTotalPlayerCount;
                World.lorrivex.OnTemplateEntriesLayourChanged -= RefreshTotalPlayerCount;
            }

            LORRIVEXStation.onStationAssignmentChange -= OnStationAssignmentChange;
            // Clearing pending here lets the next OnEnable start a new request even if the old
            // callback never arrives.
            _hungryTotal = 0;
            _hungryCountRequestPending = false;
            _hungryCountRefreshQueued = false;
            _sleepingPlayerHandles.Clear();
            _totalPlayerCount = 0;
            _agentsNotSleepingCount = 0;
            ClearEntries();
        }

        void OnHungerIncreased()
        {
            RequestHungryCount();
        }

        /// <summary>
        /// Fetches the current hungry-instance count for the "Hungry" panel.
        /// Only one request is outstanding at a time; events that arrive while a request is
        /// pending collapse into a single follow-up refresh.
        /// </summary>
        void RequestHungryCount()
        {
            if (hungerBehavior == null)
            {
                return;
            }

            // Any number of events during a pending request collapse into one follow-up request.
            if (_hungryCountRequestPending)
            {
                _hungryCountRefreshQueued = true;
                return;
            }

            // The behavior is captured so the callback can tell whether the serialized field was
            // reassigned meanwhile.
            LORRIVEXHungerBehavior behavior = hungerBehavior;
            int requestVersion = _hungryCountRequestVersion;
            _hungryCountRequestPending = true;
            behavior.GetHungryInstanceCount(Faction.PLAYER, (uint count) =>
            {
                // Ignore results that arrive after the panel was disabled or the behavior changed.
                if (hungerBehavior != behavior || requestVersion != _hungryCountRequestVersion)
                {
                    // Returning without touching the pending flag matters: OnDisable already
                    // cleared it, and after re-enabling a newer request may own it.
                    return;
                }

                _hungryCountRequestPending = false;

                // Clamps the unsigned count, so 3,000,000,000 becomes int.MaxValue instead of
                // wrapping negative.
                _hungryTotal = (int)(count > int.MaxValue ? int.MaxValue : count);
                RefreshDisplay();

                // The follow-up is sent only after this result is applied, keeping requests
                // strictly one at a time.
                if (_hungryCountRefreshQueued)
                {
                    _hungryCountRefreshQueued = false;
                    RequestHungryCount();
                }
            });
        }

        /// <summary>
        /// Re-fetches the hungry count whenever a player-faction instance's hunger changes.
        /// </summary>
        void OnHungerChanged(LORRIVEXUtilities.InfoDeltaResult result)
        {
            if (!result.requestSucceeded)
            {
                return;
            }

            if (result.faction != Faction.PLAYER)
            {
                return;
            }

            RequestHungryCount();
        }

        void OnStationAssignmentChange(Handle handle, Template template)
        {
            // A null template or a non-player faction removes the handle, so it stops counting as
            // a sleeping player.
            if (template == null || template.faction != Faction.PLAYER)
            {
                RemoveSleepingHandle(handle);
                RefreshDisplay();
                return;
            }

            // Without a station manager the handle is treated as unassigned, so this path never
            // adds to the fallback set.
            bool isAssignedToSleepingStation = World.lorrivexStationManager != null
                ? World.lorrivexStationManager.IsHandleAssignedToSleepingStation(handle)
                : false;

            if (!isAssignedToSleepingStation)
            {
                RemoveSleepingHandle(handle);
                RefreshDisplay();
                return;
            }

            // HashSet ignores repeated assignment events for the same handle.
            _sleepingPlayerHandles.Add(handle);
            RefreshDisplay();
        }

        void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            RemoveSleepingHandle(handle);
            // A hungry instance may have just been deleted — requery so the count stays accurate.
            RequestHungryCount();
            RefreshDisplay();
        }

        void RemoveSleepingHandle(Handle handle)
        {
            _sleepingPlayerHandles.Remove(handle);
        }

        /// <summary>
        /// Recomputes the total number of player-template instances and refreshes the display.
        /// </summary>
        void RefreshTotalPlayerCount()
        {
            // Reset first so a missing world, template or index leaves the total at 0.
            _totalPlayerCount = 0;

            if (World.lorrivex != null && playerTemplate != null)
            {
                int templateIndex = World.lorrivex.GetTemplateIndex(playerTemplate);
                IReadOnlyList<LORRIVEXTemplateEntry> entries = World.lorrivex.GetTemplateEntries();

                // Guards against a negative index from GetTemplateIndex when the template is not
                // registered.
                if (templateIndex >= 0 && templateIndex < entries.Count)
                {
                    _totalPlayerCount = Mathf.Max(0, entries[templateIndex].count);
                }
            }

            RefreshDisplay();
        }

        void RefreshDisplay()
        {
            if (totalCountText != null)
            {
                totalCountText.text = $"Children: {_totalPlayerCount}";
            }

            // The station manager count wins whenever it exists; the handle set is only a
            // fallback.
            int sleepingCount = World.lorrivexStationManager != null
                ? World.lorrivexStationManager.GetSleepingInstanceCount(Faction.PLAYER)
                : _sleepingPlayerHandles.Count;

            // Player instances not currently assigned to a sleeping station:
            // total player count minus sleeping count.
            int notSleepingCount = Mathf.Max(0, _totalPlayerCount - sleepingCount);

            // Example: total 10 with 10 sleeping gives 0, firing once; later refreshes with the
            // same 0 fire nothing.
            if (notSleepingCount != _agentsNotSleepingCount)
            {
                _agentsNotSleepingCount = notSleepingCount;
                onAgentsNotSleepingCountChanged?.Invoke(_agentsNotSleepingCount);
            }

            // Hunger uses the last completed readback, which may lag behind sleeping, read
            // synchronously here.
            UpdateEntry(ref _hungerEntry, hungerThumbnail, _hungryTotal);
            UpdateEntry(ref _sleepingEntry, sleepingThumbnail, sleepingCount);
        }

        void UpdateEntry(ref LORRIVEXStateDisplayEntry entry, Sprite thumbnail, int current)
        {
            // A zero or negative count destroys the entry; the reference is nulled at once so the
            // next positive count creates a fresh instance.
            if (current <= 0)
            {
                if (entry != null)
                {
                    Destroy(entry.gameObject);
                }

                entry = null;
                return;
            }

            if (entry == null)
            {
                // With no prefab the entry stays null and nothing is shown, without an error.
                if (entryPrefab == null)
                {
                    return;
                }

                // Falls back to this component's own transform when no container is assigned.
                Transform parent = entriesContainer != null ? entriesContainer : transform;
                entry = Instantiate(entryPrefab, parent);
            }

            // The current total player count is passed along with each count.
            entry.SetDisplay(thumbnail, current, _totalPlayerCount);
            entry.gameObject.SetActive(true);
        }

        /// <summary>
        /// Used on disable so re-enabling starts with no stale entries.
        /// </summary>
        void ClearEntries()
        {
            if (_hungerEntry != null)
            {
                Destroy(_hungerEntry.gameObject);
            }

            if (_sleepingEntry != null)
            {
                Destroy(_sleepingEntry.gameObject);
            }

            _hungerEntry = null;
            _sleepingEntry = null;
        }
    }
}
