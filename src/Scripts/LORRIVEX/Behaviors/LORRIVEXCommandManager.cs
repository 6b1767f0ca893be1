/*
 * Builds a fixed set of command objects when the component wakes and forwards Unity's lifecycle
 * calls to them. Each command sits in a list, which sets call order, and in a type-keyed map for
 * lookup. Enable, disable and per-frame ticks run in registration order, while destruction runs in
 * reverse and then empties both collections.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public abstract class LORRIVEXCommand
    {
        public virtual void OnEnable()    { }
        public virtual void OnDisable()   { }
        public virtual void Tick()        { }
        public virtual void OnDestroy()   { }
    }

    public class LORRIVEXCommandManager : MonoBehaviour
    {
        [Header("Pickup Settings")]
        [Tooltip("Lerp speed used when moving carried rigids toward bunch averages.")]
        [SerializeField] private float pickupPositionLerpSpeed = 8f;
        [Tooltip("Seconds after pickup command start during which bunch interruptions are ignored.")]
        [SerializeField, Min(0f)] private float pickupBreakIgnoreStartupTime = 1.5f;

        private readonly List<LORRIVEXCommand> _commands = new();
        private readonly Dictionary<Type, LORRIVEXCommand> _commandsByType = new();

        /// <summary>
        /// Matches only the exact type T, so asking for a base class finds nothing stored under a
        /// subclass, and an unregistered type gives null.
        /// </summary>
        public T GetCommand<T>() where T : LORRIVEXCommand
        {
            Type commandType = typeof(T);
            return _commandsByType.TryGetValue(commandType, out LORRIVEXCommand command) ? (T)command : null;
        }

        private void RegisterCommand<T>(T command) where T : LORRIVEXCommand
        {
            if (command == null)
                return;

            // Keyed by the compile-time type; a second command of the same T replaces the map
            // entry but is still added to the list and ticked.
            Type commandType = typeof(T);
            _commandsByType[commandType] = command;
            _commands.Add(command);
        }

        private void Awake()
        {
            RegisterCommand(new LORRIVEXPickupBehavior(pickupPositionLerpSpeed, pickupBreakIgnoreStartupTime));
            RegisterCommand(new LORRIVEXStationBehavior());
            // Must come after the pickup registration, or GetCommand returns null here.
            RegisterCommand(new LORRIVEXDropoffBehavior(GetCommand<LORRIVEXPickupBehavior>()));
            RegisterCommand(new LORRIVEXAttackBehavior(World.lorrivexSmartCombatBehavior));
        }

        private void OnEnable()
        {
            for (int i = 0; i < _commands.Count; i++)
                _commands[i].OnEnable();
        }

        private void OnDisable()
        {
            for (int i = 0; i < _commands.Count; i++)
                _commands[i].OnDisable();
        }

        private void Update()
        {
            for (int i = 0; i < _commands.Count; i++)
                _commands[i].Tick();
        }

        private void OnDestroy()
        {
            // Reverse order tears down dropoff before the pickup instance it was handed.
            for (int i = _commands.Count - 1; i >= 0; i--)
                _commands[i].OnDestroy();
            _commands.Clear();
            _commandsByType.Clear();
        }
    }
}
