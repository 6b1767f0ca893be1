/*
 * One 16-byte record for each instance: a packed uint of bit fields followed by a velocity. The
 * constructor and every property read and write the fields through GetBits and SetBits with that
 * field's shift and mask. Sequential layout fixes the order, packed first and then velocity, 4 +
 * 12 bytes.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Per-instance state as the compute kernels read it (16 bytes, the instance info buffer stride).
    /// packed bits: 0-7 flow field index, 8-15 instance flags, 16-18 faction, 19-22 hunger,
    /// 23-26 health, 27-29 screen icon (ScreenIcon + 1, 0 = none).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LORRIVEXInstanceInfo
    {
        public const int FlowFieldShift = 0;
        public const int FactionShift = 16;
        public const int HungerShift = 19;
        public const int HealthShift = 23;
        public const int ScreenIconShift = 27;

        public uint packed;
        public Vector3 velocity;

        public LORRIVEXInstanceInfo(byte flowFieldIndex, Faction faction, Vector3 velocity, byte hunger, byte health, byte screenIconIndex = 0)
        {
            packed = 0;
            this.velocity = velocity;
            SetBits(FlowFieldShift, 0xFFu, flowFieldIndex);
            // Faction has only 3 bits, so only values 0..7 survive.
            SetBits(FactionShift, 0x7u, (uint)faction);
            SetBits(HungerShift, 0xFu, hunger);
            SetBits(HealthShift, 0xFu, health);
            SetBits(ScreenIconShift, 0x7u, screenIconIndex);
        }

        public byte flowFieldIndex => (byte)GetBits(FlowFieldShift, 0xFFu);
        public Faction faction => (Faction)GetBits(FactionShift, 0x7u);
        public byte hunger => (byte)GetBits(HungerShift, 0xFu);
        public byte health => (byte)GetBits(HealthShift, 0xFu);
        public byte screenIconIndex => (byte)GetBits(ScreenIconShift, 0x7u);

        public uint GetBits(int shift, uint mask) => (packed >> shift) & mask;

        public void SetBits(int shift, uint mask, uint value)
        {
            // The field is cleared and then OR-ed with the value cut to the field's width, so a
            // value that is too large never spills into the next field: health 17 with mask 0xF is
            // stored as 1.
            packed = (packed & ~(mask << shift)) | ((value & mask) << shift);
        }
    }
}
