/*
 * Declares the shared enumerations the rest of the program uses: creature animation and audio
 * groups, collision categories, command ownership, factions, input sprites, tutorial steps and
 * their progress, screen icons and cube sides. No behaviour lives here, only named constant
 * values.
 */
using System;

namespace LORRIVEX
{
    public enum Accomodation
    {
        ONE_UNIT_TALL = 0,
        TWO_UNITS_TALL = 1,
    }

    public enum AnimationEnum
    {
        HUNGER = 0,
        PAIN = 1,
        IN_AIR = 2,
        WANT = 3,
        EAT = 4,
        ATTACK = 5,
        THROW = 6,
        PICKED_UP = 7,
        PICKING_UP = 8,
        SLEEP_START = 9,
    }

    public enum AudioGroupEnum
    {
        IDLE = 0,
        PLAYER_PROXIMITY = 1,
        PAIN_SMALL = 2,
        UPPIES = 3,
        NOM = 4,
        EFFORT = 5,
    }

    /// <summary>
    /// Each flag is a single bit, so masks combine with bitwise OR. Each bit equals 1 shifted left
    /// by the CPUCollisionType value of the same name; for example, LORRIVEX_STATION 2 gives 4.
    /// </summary>
    [Flags]
    public enum CPUCollisionMask : ulong
    {
        DEFAULT = 1ul,
        GHOST_BUILD_PART = 2ul,
        LORRIVEX_STATION = 4ul,
    }

    public enum CPUCollisionType
    {
        DEFAULT = 0,
        GHOST_BUILD_PART = 1,
        LORRIVEX_STATION = 2,
    }

    /// <summary>
    /// Backed by a byte, so a value fits in one byte; Unknown is 0 and is therefore the default of
    /// an unset field.
    /// </summary>
    public enum CommandOwnershipKind : byte
    {
        Unknown = 0,
        Attack = 1,
        AutonomousAttack = 2,
        Follow = 3,
        PickupWorker = 4,
        Station = 5,
    }

    public enum ConstructionMaterial
    {
        LOG = 0,
        STONE = 1,
    }

    public enum DeletionReason
    {
        NONE = 0,
        CHUNK_CULL = 1,
    }

    /// <summary>
    /// Also backed by a byte. The UNUSED and DUMMY entries keep their numbers, so the values of the
    /// others stay fixed.
    /// </summary>
    public enum Faction : byte
    {
        UNUSED_1 = 0,
        UNUSED_2 = 1,
        DUMMY_GHOST = 2,
        ITEM = 3,
        PLAYER = 4,
        PASSIVE = 5,
        HOSTILE = 6,
        UNUSED_5 = 7,
    }

    public enum InputSprite
    {
        KEY = 0,
        KEY_HOLD = 1,
        MOUSE_LEFT = 2,
        MOUSE_MIDDLE = 3,
        MOUSE_RIGHT = 4,
        GRAB = 5,
        AXE = 6,
        MALLET = 7,
        BLUEPRINT = 8,
        NONE = 9,
    }

    public enum Interactivity
    {
        NONE = 0,
        BED = 1,
    }

    public enum ScreenIcon
    {
        /// <summary>
        /// NONE sits at -1 so that the real icons run from 0 upward.
        /// </summary>
        NONE = -1,
        HUNGER = 0,
        NAVIGATING = 1,
        FOLLOWING = 2,
        DELIVERING = 3,
        CARRYING = 4,
        CONSTRUCTING = 5,
        ATTACKING = 6,
    }

    public enum Side
    {
        FRONT = 0,
        RIGHT = 1,
        BACK = 2,
        LEFT = 3,
        UP = 4,
        DOWN = 5,
    }

    public enum TutorialEnum
    {
        FOLLOW = 0,
        UNFOLLOW = 1,
        COMMAND_GO_TO = 2,
        GRAB = 3,
        THROW = 4,
        HOLSTER_RIGHT = 5,
        UNHOLSTER_RIGHT = 6,
        SCROLL_TOOL = 7,
        AXE_PICKUP = 8,
        AXE_DROPOFF = 9,
        BLUEPRINT_MENU = 10,
        BLUEPRINT_MARK = 11,
        BLUEPRINT_DELETE = 12,
        MALLET_PICKUP = 13,
        MALLET_SCROLL = 14,
        MALLET_CONSTRUCT = 15,
        AUTO_BUILD = 16,
        ATTACK = 17,
        BLUEPRINT_ROTATE = 18,
    }

    public enum TutorialStatus
    {
        NOT_STARTED = 0,
        ACTIVE = 1,
        COMPLETED = 2,
    }
}
