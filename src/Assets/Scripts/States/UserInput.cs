/*
 * Builds the User action set in code from standalone InputActions. Each action gets its binding in
 * its field initializer, and Move gets a WASD composite in the constructor. The _all array lets
 * Enable, Disable and Dispose act on every action together. An owner enables the set to receive
 * input and disposes the UserInput to free the actions.
 */
using System;
using UnityEngine.InputSystem;

namespace LORRIVEX
{
    /// <summary>
    /// The player's input actions (the "User" map) with their keyboard and mouse bindings.
    /// Tool selection by the digit keys is read from the keyboard directly by the player controller.
    /// </summary>
    public class UserInput : IDisposable
    {
        public class UserActions
        {
            /// <summary>
            /// Move has no direct binding; it is read as a Vector2. With the composite's default
            /// mode, holding W and D together gives a normalized diagonal of about (0.71, 0.71).
            /// </summary>
            public readonly InputAction Move = new InputAction("Move", InputActionType.Value);
            /// <summary>
            /// Mouse delta is the movement since the last input update, with no scaling applied
            /// here.
            /// </summary>
            public readonly InputAction Look = new InputAction("Look", InputActionType.Value, "<Mouse>/delta");
            public readonly InputAction Sprint = new InputAction("Sprint", InputActionType.Button, "<Keyboard>/leftShift");
            public readonly InputAction ToolPrimary = new InputAction("ToolPrimary", InputActionType.Button, "<Mouse>/leftButton");
            public readonly InputAction ToolSecondary = new InputAction("ToolSecondary", InputActionType.Button, "<Mouse>/rightButton");
            public readonly InputAction ToolAlt = new InputAction("ToolAlt", InputActionType.Button, "<Keyboard>/r");
            /// <summary>
            /// Scroll is read as a single float from the wheel's y axis; its sign gives the scroll
            /// direction.
            /// </summary>
            public readonly InputAction ScrollTool = new InputAction("ScrollTool", InputActionType.Value, "<Mouse>/scroll/y");
            public readonly InputAction Interact = new InputAction("Interact", InputActionType.Button, "<Keyboard>/e");
            public readonly InputAction Follow = new InputAction("Follow", InputActionType.Button, "<Keyboard>/f");
            public readonly InputAction QuickSave = new InputAction("QuickSave", InputActionType.Button, "<Keyboard>/f5");
            public readonly InputAction QuickLoad = new InputAction("QuickLoad", InputActionType.Button, "<Keyboard>/f9");
            public readonly InputAction Hint = new InputAction("Hint", InputActionType.Button, "<Keyboard>/h");
            public readonly InputAction Debug = new InputAction("Debug", InputActionType.Button, "<Keyboard>/f1");

            private readonly InputAction[] _all;

            public UserActions()
            {
                Move.AddCompositeBinding("2DVector")
                    .With("Up", "<Keyboard>/w")
                    .With("Down", "<Keyboard>/s")
                    .With("Left", "<Keyboard>/a")
                    .With("Right", "<Keyboard>/d");
                // Every action must be listed here: an action left out would never be enabled,
                // disabled or disposed by the methods below. The list holds all thirteen declared
                // actions.
                _all = new[] { Move, Look, Sprint, ToolPrimary, ToolSecondary, ToolAlt, ScrollTool, Interact, Follow, QuickSave, QuickLoad, Hint, Debug };
            }

            public void Enable()
            {
                foreach (InputAction action in _all)
                    action.Enable();
            }

            public void Disable()
            {
                foreach (InputAction action in _all)
                    action.Disable();
            }

            /// <summary>
            /// Dispose is internal so that only the owning UserInput frees the actions; outside
            /// code gets only Enable and Disable.
            /// </summary>
            internal void Dispose()
            {
                foreach (InputAction action in _all)
                    action.Dispose();
            }
        }

        /// <summary>
        /// Each UserInput creates exactly one action set, and Dispose frees that same set.
        /// </summary>
        public UserActions User { get; } = new UserActions();

        public void Dispose()
        {
            User.Dispose();
        }
    }
}
