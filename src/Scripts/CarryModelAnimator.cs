using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

public class CarryModelAnimator : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private SkinnedMeshRenderer skinnedMeshRenderer;

    [Header("Blink Settings")]
    [Min(0.25f)][SerializeField] private float blinkMinInterval = 2.5f;
    [Min(0.5f)][SerializeField] private float blinkMaxInterval = 6.0f;
    [Min(0.05f)][SerializeField] private float blinkDuration = 0.18f;
    [SerializeField] private string blinkBlendshapeName = "eyes_closed";

    private int blinkIndex = -1;

    private void OnEnable()
    {
        if (skinnedMeshRenderer == null) return;

        // Cache blendshape index by name
        Mesh mesh = skinnedMeshRenderer.sharedMesh;
        blinkIndex = mesh.GetBlendShapeIndex(blinkBlendshapeName);

        if (blinkIndex < 0)
        {
            return;
        }

        // Ensure eyes are open at start
        skinnedMeshRenderer.SetBlendShapeWeight(blinkIndex, 0f);

        // Start blinking loop
        Invoke(nameof(StartRandomBlink), Random.Range(blinkMinInterval, blinkMaxInterval));
    }

    private void OnDisable()
    {
        // Stop all coroutines/invokes to avoid "running while disabled" warnings
        CancelInvoke();
        StopAllCoroutines();

        // Optional: reset blendshape so model looks normal when re-enabled
        if (blinkIndex >= 0 && skinnedMeshRenderer != null)
            skinnedMeshRenderer.SetBlendShapeWeight(blinkIndex, 0f);
    }

    private void StartRandomBlink()
    {
        StartCoroutine(BlinkRoutine());
    }

    private IEnumerator BlinkRoutine()
    {
        // Close eyes
        skinnedMeshRenderer.SetBlendShapeWeight(blinkIndex, 100f);

        yield return new WaitForSeconds(blinkDuration);

        // Open eyes
        skinnedMeshRenderer.SetBlendShapeWeight(blinkIndex, 0f);

        // Schedule next blink
        Invoke(nameof(StartRandomBlink), Random.Range(blinkMinInterval, blinkMaxInterval));
    }

    // Optional: call this if you want to trigger a blink externally
    public void TriggerBlink()
    {
        if (!isActiveAndEnabled) return;
        StopAllCoroutines();
        CancelInvoke();
        StartCoroutine(BlinkRoutine());
    }
}
