/*
 * Four achievement kinds, with values counting up from zero in the declared order.
 */
namespace SELVILOR.Core;

public enum EAchievementType
{
    Yangcheng,
    Waichu,
    Shouji,
    Jiehun,
}
