using System;
using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// Tracks the time of day and source all the scenes ambience/lighting from here.
/// Time of day is a loopback of 24 hours
/// </summary>
[DisallowMultipleComponent]
public class SkyManager : MonoBehaviour
{
    /// <summary>
    /// The material used for the skybox. This this should make sure the game uses the same instance in every scene and line up the game time correctly
    /// </summary>
    public Material skyMaterial;

    /// <summary>
    /// The primary directional light in the scene.
    /// </summary>
    public Light sunLight;

    [Serializable]
    public class SkyFrame
    {
        [ColorUsage(false, false)]
        public Color ambience;
        /// <summary>
        /// What time does this happen at.
        /// </summary>
        [Range(0, 24)]
        public int timeOfDay = 12;

        [ColorUsage(false, true)]
        public Color skyTint = new Color(0.45f, 0.65f, 1.0f, 1.0f);

        [ColorUsage(false, true)]
        public Color sunTint = Color.white;

        [ColorUsage(false, true)]
        public Color lightColor = Color.white;

        [ColorUsage(false, true)]
        public Color groundTint = Color.white;

        /// <summary>
        /// Atmosphere thickness written to the skybox material.
        /// </summary>
        public float atmosphereThickness = 1.0f;
    }

    public SkyFrame[] frames = new SkyFrame[0];

    /// <summary>
    /// Filled in at runtime as a chronologically sorted copy of <see cref="frames"/>.
    /// Never edit this directly.
    /// </summary>
    [HideInInspector]
    public SkyFrame[] orderedFrames = new SkyFrame[0];

    // current animation of time of day.
    private Coroutine currentLerpCoroutine;

    [Range(0f, 24f)]
    [SerializeField]
    private float timeOfDay = 12f;

    // Ambient colour evaluated from the frames for the current time of day.
    public static Color ambientColor = Color.white;
    private static readonly int SkyTintID = Shader.PropertyToID("_SkyTint");
    private static readonly int SunTintID = Shader.PropertyToID("_SunTint");
    private static readonly int GroundColorID = Shader.PropertyToID("_GroundColor");
    private static readonly int AtmosphereThicknessID = Shader.PropertyToID("_AtmosphereThickness");

    private void OnEnable()
    {
        // Build the ordered list whenever this component becomes active,
        // then apply the current state so the skybox is correct from frame one.
        RebuildOrderedFrames();
        Apply(orderedFrames, timeOfDay);
    }

    /// <summary>
    /// Rebuilds <see cref="orderedFrames"/> by sorting <see cref="frames"/>
    /// by their <see cref="SkyFrame.timeOfDay"/> hour value in ascending order (0 to 24),
    /// and filters out null entries.
    ///
    /// Call this after modifying the frames list.
    ///
    /// </summary>
    public void RebuildOrderedFrames()
    {
        if (frames == null || frames.Length == 0)
        {
            orderedFrames = new SkyFrame[0];
            return;
        }

        orderedFrames = frames
            .Where(f => f != null)
            .OrderBy(f => f.timeOfDay)
            .ToArray();
    }

    /// <summary>
    /// Interpolates between ordered frames and writes the results to the skybox material
    /// and the sun <see cref="Light"/> for a given time of day.
    /// </summary>
    /// <param name="_orderedFrames">Must be a sorted array; use <see cref="RebuildOrderedFrames"/>.</param>
    /// <param name="_timeOfDay">Hour in the range [0, 24).</param>
    public void Apply(SkyFrame[] _orderedFrames, float _timeOfDay)
    {
        if (_orderedFrames == null || _orderedFrames.Length == 0)
        {
            return;
        }

        EvaluateTints(_orderedFrames, _timeOfDay,
            out Color sky, out Color sun, out Color ground, out float atmosphereThickness,
            out Color lightColor);

        if (skyMaterial != null)
        {
            skyMaterial.SetColor(SkyTintID, sky);
            skyMaterial.SetColor(SunTintID, sun);
            Shader.SetGlobalColor(GroundColorID, ground);
            skyMaterial.SetFloat(AtmosphereThicknessID, atmosphereThickness);
        }

        if (sunLight != null)
        {
            // Hour-angle orbit: 06:00 sunrise, 12:00 overhead, 18:00 sunset, 00:00 nadir.
            float angle = _timeOfDay / 24f * 360f - 90f;
            sunLight.transform.rotation = Quaternion.Euler(angle, 0f, 0f);
            sunLight.color = lightColor;
        }
    }

    private void EvaluateTints(
        SkyFrame[] _orderedFrames, float t,
        out Color sky, out Color sun, out Color ground,
        out float atmosphereThickness, out Color lightColor)
    {
        int n = _orderedFrames.Length;

        // Single frame — no interpolation needed.
        if (n == 1)
        {
            sky = _orderedFrames[0].skyTint;
            sun = _orderedFrames[0].sunTint;
            ground = _orderedFrames[0].groundTint;
            atmosphereThickness = _orderedFrames[0].atmosphereThickness;
            ambientColor = _orderedFrames[0].ambience;
            lightColor = _orderedFrames[0].lightColor;
            return;
        }

        // Locate the enclosing pair [prevIndex, nextIndex] such that
        // prev.time <= t < next.time, wrapping around the 24-hour boundary.
        int prevIndex = 0;
        int nextIndex = 0;
        for (int i = 0; i < n; i++)
        {
            if (_orderedFrames[i].timeOfDay > t)
            {
                nextIndex = i;
                prevIndex = (i - 1 + n) % n;
                break;
            }

            // If we reach the last frame without finding a later time,
            // we are in the wrap segment: last frame → first frame.
            if (i == n - 1)
            {
                prevIndex = n - 1;
                nextIndex = 0;
            }
        }

        SkyFrame prev = _orderedFrames[prevIndex];
        SkyFrame next = _orderedFrames[nextIndex];

        float prevTime = prev.timeOfDay;
        float nextTime = next.timeOfDay;

        // Compute segment length and normalised position within it,
        // handling the wrap case where nextTime < prevTime.
        float segmentLength;
        float lerpT;

        if (nextTime > prevTime)
        {
            segmentLength = nextTime - prevTime;
            lerpT = (t - prevTime) / segmentLength;
        }
        else
        {
            // Wrap segment: e.g. prev = 23.0, next = 0.0
            segmentLength = (24f - prevTime) + nextTime;

            if (t >= prevTime)
            {
                lerpT = (t - prevTime) / segmentLength;
            }
            else
            {
                lerpT = (t + 24f - prevTime) / segmentLength;
            }
        }

        lerpT = Mathf.Clamp01(lerpT);

        sky = Color.Lerp(prev.skyTint, next.skyTint, lerpT);
        sun = Color.Lerp(prev.sunTint, next.sunTint, lerpT);
        ground = Color.Lerp(prev.groundTint, next.groundTint, lerpT);
        atmosphereThickness = Mathf.Lerp(prev.atmosphereThickness, next.atmosphereThickness, lerpT);
        ambientColor = Color.Lerp(prev.ambience, next.ambience, lerpT);
        lightColor = Color.Lerp(prev.lightColor, next.lightColor, lerpT);
    }

    /// <summary>
    /// Smoothly animates <see cref="timeOfDay"/> from its current value to
    /// <paramref name="targetTime"/> over <paramref name="lerpDuration"/> seconds.
    /// Calling this while a previous lerp is still running will cancel it and
    /// start a new one from wherever the time currently is.
    /// </summary>
    /// <param name="targetTime">Destination hour in the range [0, 24).</param>
    /// <param name="lerpDuration">How many seconds the transition should take.</param>
    public void LerpToTime(float targetTime, float lerpDuration)
    {
        // Cancel any existing lerp before starting a new one.
        if (currentLerpCoroutine != null)
            StopCoroutine(currentLerpCoroutine);

        targetTime = Mathf.Repeat(targetTime, 24f);

        currentLerpCoroutine = StartCoroutine(LerpToTimeCoroutine(targetTime, lerpDuration));
    }

    private IEnumerator LerpToTimeCoroutine(float targetTime, float lerpDuration)
    {
        float startTime = timeOfDay;
        float elapsed = 0f;

        while (elapsed < lerpDuration)
        {
            elapsed += Time.deltaTime;

            float t = Mathf.Clamp01(elapsed / lerpDuration);
            t = Tools.EaseInOutQuad(t);
            timeOfDay = Mathf.Lerp(startTime, targetTime, t);
            Apply(orderedFrames, timeOfDay);

            yield return null;
        }

        // Snap to exact target to avoid floating-point drift.
        timeOfDay = targetTime;
        Apply(orderedFrames, timeOfDay);
        currentLerpCoroutine = null;
    }

    /// <summary>
    /// Instantly sets the time of day and cancels any running lerp coroutine.
    /// </summary>
    /// <param name="newTimeOfDay">Desired hour in the range [0, 24).</param>
    public void SetTimeOfDay(float newTimeOfDay)
    {
        timeOfDay = Mathf.Repeat(newTimeOfDay, 24f);
        Apply(orderedFrames, timeOfDay);

        if (currentLerpCoroutine != null)
        {
            StopCoroutine(currentLerpCoroutine);
            currentLerpCoroutine = null;
        }
    }
}
