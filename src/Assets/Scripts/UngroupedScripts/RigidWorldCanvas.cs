/*
 * Shows a world-space canvas while the player's hand reports hovering over one specific
 * RigidTransform and the main camera is within showDistance, and turns the canvas toward the
 * camera each frame. Events from the HandService in PlayerController.hand are matched to this
 * object by box id. Hover enter starts a per-frame coroutine, while hover exit or disabling stops
 * it and hides the canvas. A grab attempt on the same object raises the onGrabAttempted
 * UnityEvent, and Start also freezes the linked rigid.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace LORRIVEX
{
    /// <summary>
    /// Shows a world-space Canvas only while the player's aim stays on this rigid object.
    /// </summary>
    public class RigidWorldCanvas : MonoBehaviour
    {
        private void Awake()
        {
            SetCanvasEnabled(false);
        }

        /// <summary>
        /// Subscribe is also called in Start because PlayerController.hand may still be null here.
        /// Subscribe's early return prevents a second subscription to the same hand.
        /// </summary>
        private void OnEnable()
        {
            Subscribe();
        }

        private void Start()
        {
            Subscribe();
            // Freezes the linked rigid so the object holds its place. rigidTransform must be
            // assigned for this call.
            rigidTransform.SetFrozen(true);
        }

        private void OnDisable()
        {
            Unsubscribe();
            StopHoverCoroutine();
            SetCanvasEnabled(false);
        }

        private void Subscribe()
        {
            HandService resolvedHand = PlayerController.hand;
            // Returns when already subscribed to this hand. A different hand first has the old
            // subscription removed.
            if (resolvedHand == null || subscribedHand == resolvedHand) return;
            Unsubscribe();
            subscribedHand = resolvedHand;
            subscribedHand.onRigidHoverEnter += OnRigidHoverEnter;
            subscribedHand.onRigidHoverExit += OnRigidHoverExit;
            subscribedHand.onRigidGrabAttempted += OnRigidGrabAttempted;
        }

        private void Unsubscribe()
        {
            if (subscribedHand == null) return;
            subscribedHand.onRigidHoverEnter -= OnRigidHoverEnter;
            subscribedHand.onRigidHoverExit -= OnRigidHoverExit;
            subscribedHand.onRigidGrabAttempted -= OnRigidGrabAttempted;
            subscribedHand = null;
        }

        private void OnRigidGrabAttempted(RigidTransform rigid)
        {
            // Matches by box id rather than by reference.
            if (rigid == null || rigidTransform == null || rigid.id != rigidTransform.id) return;
            onGrabAttempted?.Invoke();
        }

        private void OnRigidHoverEnter(RigidTransform rigid)
        {
            if (rigid == null || rigidTransform == null || rigid.id != rigidTransform.id) return;
            StopHoverCoroutine();
            // Any running loop is stopped first, so only one loop updates the canvas.
            hoverCoroutine = StartCoroutine(UpdateCanvasWhileHovered(rigid.id));
        }

        private void OnRigidHoverExit(RigidTransform rigid)
        {
            if (rigid == null || rigidTransform == null || rigid.id != rigidTransform.id) return;
            StopHoverCoroutine();
            SetCanvasEnabled(false);
        }

        private IEnumerator UpdateCanvasWhileHovered(int rigidId)
        {
            // The loop also ends by itself when the rigid's id changes, for example to -1 once its
            // box is removed on disable.
            while (rigidTransform != null && rigidTransform.id == rigidId)
            {
                Camera cam = Camera.main;
                // Squared distances avoid a square root. With showDistance 6 the limit is 36, so a
                // camera 5 units away (25) shows the canvas and one 7 units away (49) hides it.
                bool show = cam != null
                    && (cam.transform.position - rigidTransform.position).sqrMagnitude <= showDistance * showDistance;

                SetCanvasEnabled(show);

                if (show && worldCanvas != null)
                {
                    Vector3 viewer = cam.transform.position;
                    // The direction runs from the camera to the canvas, so the canvas's forward
                    // axis points away from the viewer, which is the orientation in which a Unity
                    // UI canvas shows its front.
                    worldCanvas.transform.rotation = Tools.SafeLookRotation(worldCanvas.transform.position - viewer, Vector3.up);
                }

                yield return null;
            }

            // Reached only when the loop ends by itself; StopCoroutine skips this cleanup, so the
            // callers hide the canvas themselves.
            SetCanvasEnabled(false);
            hoverCoroutine = null;
        }

        private void StopHoverCoroutine()
        {
            if (hoverCoroutine == null) return;
            StopCoroutine(hoverCoroutine);
            hoverCoroutine = null;
        }

        private void SetCanvasEnabled(bool enabled)
        {
            if (worldCanvas != null) worldCanvas.enabled = enabled;
        }

        [SerializeField] private Canvas worldCanvas;
        [SerializeField] private RigidTransform rigidTransform;
        [SerializeField, Min(0f)] private float showDistance = 6f;
        [SerializeField] private UnityEvent onGrabAttempted;

        private HandService subscribedHand;
        private Coroutine hoverCoroutine;
    }
}
