public enum CrosshairStyle
{
    DEFAULT = 0,
    GRAB_AVAILABLE = 1,
    GRABBING = 2,
    THROWING = 3,
    AXE = 4,
    AXE_CHOP = 5,
    SHOVEL = 6,
    SHOVEL_FULL = 7,
    MALLET = 8,
    INTERACTIVE = 9,
    ATTACK = 10,
    SELECT_HOLD = 11,
    ATTACK_HOLD = 12,
}
