using System;
using UnityEngine;

public class LookAtLogic : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Renderer eyeRenderer;
    [SerializeField] private Transform head;

    [Header("Eye Configuration")]
    [SerializeField] private Vector3 localEyeCenter = new Vector3(0.05f, 0, 0);
    [SerializeField] private int rightEyeMaterialIndex = 0;
    [SerializeField] private int leftEyeMaterialIndex = 1;
    [SerializeField] private float lookOffsetMultiplier = 1;

    /// <summary>
    /// Maximum rotation of the head away from its rest direction, in degrees.
    /// </summary>
    [SerializeField] private float maxLookDegrees = 70f;

    [SerializeField] private float headLookLerpSpeed = 4f;
    [Range(0f, 1f)][SerializeField] private float belowYMultiplier = 0.6f;

    [Header("Look Settings")]
    [SerializeField] private Transform lookTarget;
    /// <summary>
    /// Used only when no <see cref="lookTarget"/> is assigned.
    /// </summary>
    [SerializeField] private Vector3 worldLookTarget;

    private Vector3 lookTargetPos => lookTarget != null ? lookTarget.position : worldLookTarget;

    private Material _rightEyeMaterialInstance;
    private Material _leftEyeMaterialInstance;

    /// <summary>
    /// The head's local rotation captured at startup, used as the rest pose.
    /// </summary>
    private Quaternion defaultLocalHeadRotation;

    private void Awake()
    {
        defaultLocalHeadRotation = head ? head.localRotation : Quaternion.identity;
        if (eyeRenderer == null) return;

        // Instantiate materials separately so eyes don't look at each other
        Material[] mats = eyeRenderer.materials;
        if (rightEyeMaterialIndex >= 0 && rightEyeMaterialIndex < mats.Length)
        {
            _rightEyeMaterialInstance = mats[rightEyeMaterialIndex];
            _rightEyeMaterialInstance.SetFloat(Constants.lookXSideID, -1f);
        }

        if (leftEyeMaterialIndex >= 0 && leftEyeMaterialIndex < mats.Length)
        {
            _leftEyeMaterialInstance = mats[leftEyeMaterialIndex];
            _leftEyeMaterialInstance.SetFloat(Constants.lookXSideID, 1f);
        }
    }

    private void LateUpdate()
    {
        UpdateHeadLook();
        UpdatePupilLook();
    }

    private void UpdateHeadLook()
    {
        if (!head || !head.parent) return;

        Vector3 toTarget = lookTargetPos - head.position;
        // Damp look down
        if (toTarget.y < 0f)
            toTarget.y *= belowYMultiplier;


        Quaternion targetGlobalRotation = Tools.SafeLookRotation(toTarget, head.parent.up);

        // Clamp the turn away from the rest pose to maxLookDegrees.
        Quaternion parentWorld = head.parent.rotation;
        targetGlobalRotation = Quaternion.RotateTowards(
            parentWorld * defaultLocalHeadRotation,
            targetGlobalRotation,
            maxLookDegrees
        );

        head.rotation = Quaternion.LerpUnclamped(
            head.rotation,
            targetGlobalRotation,
            Time.deltaTime * headLookLerpSpeed
        );
    }

    private void UpdatePupilLook()
    {
        if (eyeRenderer == null || head == null) return;

        Vector3 localTargetPos = head.InverseTransformPoint(lookTargetPos);

        // Calculate physical offset pointing at the target
        Vector3 eyeToTargetOffset = localEyeCenter - localTargetPos;
        Vector3 eyeToTargetNormalized = eyeToTargetOffset.normalized;

        Vector2 finalPupilOffset = new Vector2(eyeToTargetNormalized.x, eyeToTargetNormalized.y) * lookOffsetMultiplier;

        if (_rightEyeMaterialInstance != null)
        {
            _rightEyeMaterialInstance.SetVector(Constants.lookOffsetID, finalPupilOffset);
        }

        // Left eye offset perspective (mirrored X coordinate)
        Vector3 leftEyeCenter = new Vector3(-localEyeCenter.x, localEyeCenter.y, localEyeCenter.z);
        Vector3 leftEyeToTargetOffset = leftEyeCenter - localTargetPos;
        Vector3 leftEyeToTargetNormalized = leftEyeToTargetOffset.normalized;

        Vector2 leftFinalPupilOffset = new Vector2(leftEyeToTargetNormalized.x, leftEyeToTargetNormalized.y) * lookOffsetMultiplier;

        if (_leftEyeMaterialInstance != null)
        {
            _leftEyeMaterialInstance.SetVector(Constants.lookOffsetID, leftFinalPupilOffset);
        }
    }

    #region gizmos

    private void OnDrawGizmosSelected()
    {
        if (head == null) return;

        // Draw physical eyelines matching your calculation as close as possible
        Gizmos.color = Color.magenta;

        // Right Eye Line
        Gizmos.DrawLine(head.TransformPoint(localEyeCenter), lookTargetPos);

        // Left Eye Line
        Vector3 mirroredEyeCenter = new Vector3(-localEyeCenter.x, localEyeCenter.y, localEyeCenter.z);
        Gizmos.DrawLine(head.TransformPoint(mirroredEyeCenter), lookTargetPos);

        // Head Look Target Line
        Gizmos.DrawLine(head.position, lookTargetPos);
    }

    #endregion
}
