/*
 * Derives saving speed from intelligence and the saving cap from strength, each by a linear
 * formula.
 */
using Godot;

namespace SELVILOR.Misc;

public static class GameMathUtils
{
    public static float CalculateSaveMoneySpeed(float intelligence)
    {
        float baseSpeed = 0.1f;
        // For example, intelligence 6 gives 0.1 + 6/60 = 0.2.
        return baseSpeed + intelligence * 1.0f / 60;
    }

    public static float CalculateSaveMoneyMax(float strength)
    {
        int baseMax = 70;
        return baseMax + strength * 50;
    }
}
