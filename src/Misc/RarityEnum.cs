/*
 * Five rarity tiers, White through Rainbow, numbered zero to four in order.
 */
namespace SELVILOR.Misc;

public enum RarityEnum
{
    White,
    Green,
    Blue,
    Pink,
    Rainbow
}
