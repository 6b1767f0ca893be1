/// <summary>
/// Crosshair looks with fixed integer values, so stored or compared numbers keep their meaning.
/// </summary>
public enum CrosshairStyle
{
    DEFAULT = 0,
    LORRIVEX_GRAB = 1,
    LORRIVEX_CARRY = 2,
    THROW_CHARGE = 3,
    AXE = 4,
    AXE_CHOP = 5,
    SHOVEL = 6,
    SHOVEL_FULL = 7,
    MALLET = 8,
    BPART_INTERACT = 9,
    ATTACK = 10,
    SELECT_HOLD = 11,
    ATTACK_HOLD = 12,
}
