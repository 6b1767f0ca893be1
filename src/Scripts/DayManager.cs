/*
 * Drives the sky through a day transition (6 to 18) or a night transition (18 to 6) lasting
 * targetLength seconds, and counts days. Update advances timer until it reaches targetLength.
 * ApplyCurrentTimeOfDay then turns the timer fraction into a linear hour for CurrentTimeOfDay and
 * an eased hour for SkyManager.SetTimeOfDay. SetDaytimeTarget picks the start and end hours and
 * restarts the timer. Saving and loading go through WorldSerializer as a binary section holding
 * the transition state and the day count.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using LORRIVEX;
using UnityEngine;

/// <summary>
/// Moves the sky's time of day from a start hour to an end hour over
/// <see cref="targetLength"/> seconds by calling <see cref="SkyManager.SetTimeOfDay"/>,
/// eased by <see cref="smoothCurve"/>. Counts a new day when a night transition
/// passes midnight.
/// Drop this component in a scene alongside a <see cref="SkyManager"/> and assign
/// the reference; transition length and easing are exposed for tuning.
/// </summary>
[DisallowMultipleComponent]
public class DayManager : MonoBehaviour, IWorldSerializationParticipant
{
    private const string WorldSerializationSectionId = "day.state";

    // ------------------------------------------------------------------ //
    // References
    // ------------------------------------------------------------------ //

    [SerializeField] private SkyManager skyManager;

    public float CurrentTimeOfDay => currentTimeOfDay;

    /// <summary>How long one day or night transition takes, in real seconds. Default: 10 min.</summary>
    [SerializeField]
    private float targetLength = 10 * 60;

    [SerializeField] private AnimationCurve smoothCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
    [SerializeField] private float timer = 0;

    [SerializeField] private int day = 0;

    private float startTimeOfDay = 6;
    private float endTimeOfDay = 18;
    /// <summary>
    /// While false, Update does nothing. It is cleared when timer reaches targetLength and set
    /// again by SetDaytimeTarget.
    /// </summary>
    private bool isMoving = true;
    private float currentTimeOfDay = 6;

    public int Day => day;

    public void RegisterWorldSerialization(WorldSerializer serializer)
    {
        if (serializer == null) return;
        // Registers the save and load coroutines with the serializer under this component's
        // section id.
        serializer.Register(WorldSerializationSectionId, this, 60, SaveWorldSerialization, LoadWorldSerialization);
    }

    // ------------------------------------------------------------------ //
    // Unity lifecycle
    // ------------------------------------------------------------------ //

    private void Update()
    {
        if (!isMoving) return;

        float previousTimeOfDay = currentTimeOfDay;

        timer += Time.deltaTime;
        // Clamps timer at targetLength so the last moving frame applies exactly t = 1 before
        // motion stops.
        if (timer >= targetLength)
        {
            timer = targetLength;
            isMoving = false;
        }

        ApplyCurrentTimeOfDay();

        // Only a night transition (start greater than end) crosses midnight. The linear hour drops
        // once, e.g. from 23.99 to 0.01 halfway through an 18-to-6 night, and that frame counts a
        // new day.
        if (startTimeOfDay > endTimeOfDay && previousTimeOfDay > currentTimeOfDay)
        {
            day++;
        }
    }

    private IEnumerator SaveWorldSerialization(MemoryStream stream)
    {
        if (stream == null || !stream.CanWrite)
            throw new ArgumentException("A writable stream is required.", nameof(stream));

        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            // The field order here must match the reads in LoadWorldSerialization exactly.
            Tools.WriteSerializationMagic(writer, (byte)'D', (byte)'A', (byte)'Y');
            writer.Write(targetLength);
            writer.Write(timer);
            writer.Write(startTimeOfDay);
            writer.Write(endTimeOfDay);
            writer.Write(isMoving);
            writer.Write(day);
        }

        yield break;
    }

    private IEnumerator LoadWorldSerialization(MemoryStream stream)
    {
        if (stream == null || !stream.CanRead)
            throw new ArgumentException("A readable stream is required.", nameof(stream));

        using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
        {
            Tools.ReadSerializationMagic(reader, stream, (byte)'D', (byte)'A', (byte)'Y', "day section");

            float savedTargetLength = reader.ReadSingle();
            float savedTimer = reader.ReadSingle();
            float savedStartTime = reader.ReadSingle();
            float savedEndTime = reader.ReadSingle();
            bool savedIsMoving = reader.ReadBoolean();
            int savedDay = reader.ReadInt32();

            // Rejects non-finite values, a timer outside [0, savedTargetLength], hours outside [0,
            // 24), and a saved length that differs from the currently configured targetLength.
            if (!Tools.IsFinite(savedTargetLength) || savedTargetLength <= 0f ||
                !Mathf.Approximately(savedTargetLength, targetLength) ||
                !Tools.IsFinite(savedTimer) || savedTimer < 0f || savedTimer > savedTargetLength ||
                !IsValidTimeOfDay(savedStartTime) || !IsValidTimeOfDay(savedEndTime))
            {
                throw new InvalidDataException("Day configuration or transition state is invalid.");
            }

            // The section must be consumed exactly; extra bytes make the load fail.
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Day section contains trailing data.");

            // State is assigned only after every check passes, so a throwing load leaves the
            // current transition untouched.
            timer = savedTimer;
            startTimeOfDay = savedStartTime;
            endTimeOfDay = savedEndTime;
            isMoving = savedIsMoving;
            day = savedDay;
            ApplyCurrentTimeOfDay();
        }

        yield break;
    }

    private void ApplyCurrentTimeOfDay()
    {
        // Linear progress feeds CurrentTimeOfDay and the day counter, while the sky gets the
        // curve-eased value. Once stopped, the sky shows endTimeOfDay exactly.
        float t = Mathf.Clamp01(timer / targetLength);
        currentTimeOfDay = EvaluateCyclicTime(startTimeOfDay, endTimeOfDay, t);

        float timeOfDay = isMoving
            ? EvaluateCyclicTime(startTimeOfDay, endTimeOfDay, smoothCurve.Evaluate(t))
            : endTimeOfDay;

        // Without a SkyManager, only the linear hour is tracked.
        skyManager?.SetTimeOfDay(timeOfDay);
    }

    private static bool IsValidTimeOfDay(float value) =>
        Tools.IsFinite(value) && value >= 0f && value < 24f;

    public void SetDaytimeTarget(bool day, bool instant = false)
    {
        if (skyManager == null)
        {
            Debug.LogWarning("DayManager: No SkyManager assigned.", this);
            return;
        }

        if (day)
        {
            startTimeOfDay = 6;
            endTimeOfDay = 18;
        }
        else
        {
            startTimeOfDay = 18;
            endTimeOfDay = 6;
        }

        timer = 0;
        isMoving = true;
        currentTimeOfDay = startTimeOfDay;

        // An instant switch skips Update's midnight check, so a night switch counts its day here.
        if (instant)
        {
            timer = targetLength;
            isMoving = false;
            if (!day)
            {
                this.day++;
            }
        }

        ApplyCurrentTimeOfDay();
    }

    /// <summary>
    /// Returns start advanced by fraction t of the forward distance to end, wrapped into [0, 24).
    /// For 18 to 6 the length is -12 + 24 = 12, so t = 0.5 gives Repeat(24, 24) = 0.
    /// </summary>
    private static float EvaluateCyclicTime(float start, float end, float t)
    {
        float length = end - start;
        if (length < 0.0f)
            length += 24;
        return Mathf.Repeat(start + length * t, 24);
    }
}
