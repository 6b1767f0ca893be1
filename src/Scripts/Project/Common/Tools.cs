using System;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

/// <summary>
/// Small shared helpers: save-section magic and binary read/write of Unity values, GPU buffer
/// readback, easing curves and safe vector maths.
/// </summary>
public static class Tools
{
    // ---------------- serialization ----------------

    // Every save section starts with three magic bytes naming it.
    public static void WriteSerializationMagic(BinaryWriter writer, byte a, byte b, byte c)
    {
        writer.Write(a);
        writer.Write(b);
        writer.Write(c);
    }

    public static void WriteSerializationMagic(BinaryWriter writer, char a, char b, char c)
    {
        WriteSerializationMagic(writer, (byte)a, (byte)b, (byte)c);
    }

    public static void ReadSerializationMagic(BinaryReader reader, Stream stream, byte a, byte b, byte c, string sectionName)
    {
        if (stream.Length - stream.Position < 3 || reader.ReadByte() != a || reader.ReadByte() != b || reader.ReadByte() != c)
            throw new InvalidDataException($"The {sectionName} has an invalid header.");
    }

    public static void ReadSerializationMagic(BinaryReader reader, Stream stream, char a, char b, char c, string sectionName)
    {
        ReadSerializationMagic(reader, stream, (byte)a, (byte)b, (byte)c, sectionName);
    }

    public static void WriteVector3(BinaryWriter writer, Vector3 value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    public static Vector3 ReadVector3(BinaryReader reader)
    {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public static void WriteQuaternion(BinaryWriter writer, Quaternion value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
        writer.Write(value.w);
    }

    public static Quaternion ReadQuaternion(BinaryReader reader)
    {
        return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public static void WriteMatrix4x4(BinaryWriter writer, Matrix4x4 value)
    {
        for (int i = 0; i < 16; i++)
            writer.Write(value[i]);
    }

    public static Matrix4x4 ReadMatrix4x4(BinaryReader reader)
    {
        Matrix4x4 value = new Matrix4x4();
        for (int i = 0; i < 16; i++)
            value[i] = reader.ReadSingle();
        return value;
    }

    // ---------------- GPU ----------------

    /// Reads byteSize bytes of a buffer back asynchronously; onData gets the elements, onError an
    /// exception carrying errorMessage, and onComplete runs last in both cases.
    public static void RequestBufferReadback<T>(
        ComputeBuffer buffer,
        int byteSize,
        Action<T[]> onData,
        Action onComplete,
        Action<Exception> onError,
        string errorMessage) where T : struct
    {
        AsyncGPUReadback.Request(buffer, byteSize, 0, request =>
        {
            try
            {
                if (request.hasError)
                    onError?.Invoke(new InvalidOperationException(errorMessage));
                else
                    onData?.Invoke(request.GetData<T>().ToArray());
            }
            catch (Exception e)
            {
                onError?.Invoke(e);
            }
            finally
            {
                onComplete?.Invoke();
            }
        });
    }

    // ---------------- maths ----------------

    public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// Where value lies between min and max, clamped to 0..1.
    public static float GetClampedRatio(float min, float max, float value)
    {
        return Mathf.Approximately(min, max) ? (value >= max ? 1f : 0f) : Mathf.Clamp01((value - min) / (max - min));
    }

    /// LookRotation that tolerates a zero forward or a forward parallel to up.
    public static Quaternion SafeLookRotation(Vector3 forward, Vector3 up)
    {
        if (forward.sqrMagnitude < 1e-12f)
            return Quaternion.identity;
        if (up.sqrMagnitude < 1e-12f || Vector3.Cross(forward, up).sqrMagnitude < 1e-12f)
            up = Mathf.Abs(forward.normalized.y) < 0.99f ? Vector3.up : Vector3.forward;
        return Quaternion.LookRotation(forward, up);
    }

    /// The direction projected onto the horizontal plane, normalized (forward if it has no horizontal part).
    public static Vector3 FlatForward(Vector3 direction)
    {
        direction.y = 0f;
        return direction.sqrMagnitude < 1e-12f ? Vector3.forward : direction.normalized;
    }

    public static float EaseInQuad(float t) => t * t;

    public static float EaseOutQuad(float t) => 1f - (1f - t) * (1f - t);

    public static float EaseInOutQuad(float t) => t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);

    // ---------------- UI ----------------

    public static void CreateHitzoneListener(EventTrigger trigger, EventTriggerType type, UnityAction<BaseEventData> callback)
    {
        var entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(callback);
        trigger.triggers.Add(entry);
    }
}
