/*
 * Random-number and vector helpers built on Random.Shared and Godot's Vector2. The circle helpers
 * and RandomSelect funnel into RandomRange and RandomRangeInt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace SELVILOR.Misc;

public static class MathUtils
{
    /// <summary>
    /// Returns true once a step from oldValue to newValue has reached or passed targetValue. In
    /// that case the two offsets to the target point opposite ways or one is zero, so their dot
    /// product is 0 or less. For example, target (0,0), old (-1,0) and new (1,0) give -1. A step
    /// that ends at a right angle to the old offset also gives 0 and counts.
    /// </summary>
    public static bool IsReachTarget(Vector2 oldValue, Vector2 newValue, Vector2 targetValue)
    {
        var oldDirection = oldValue - targetValue;
        var newDirection = newValue - targetValue;
        return oldDirection.Dot(newDirection) <= 0;
    }
    
    public static float RandomRange(float min, float max)
    {
        // NextSingle is in [0,1), so the result lies in [min, max).
        return Random.Shared.NextSingle() * (max - min) + min;
    }

    public static int RandomRangeInt(int inclusiveMin, int exclusiveMax)
    {
        return Random.Shared.Next(inclusiveMin, exclusiveMax);
    }

    /// <summary>
    /// 随机返回一个以原点为中心的指定范围内的点坐标
    /// </summary>
    public static Vector2 RandomPointInCircle(float rMin, float rMax)
    {
        // Angle and radius are both uniform, so points cluster nearer the centre than an
        // area-uniform sample would. An rMin above 0 leaves an empty hole in the middle.
        var theta = RandomRange(0, Mathf.Pi * 2);
        var r = RandomRange(rMin, rMax);
        var x = r * Math.Cos(theta);
        var y = r * Math.Sin(theta);
        return new Vector2((float)x, (float)y);
    }
    
    /// <summary>
    /// 随机返回一个以原点为中心的指定范围内的点坐标
    /// </summary>
    public static Vector2 RandomPointInCircle(float r)
    {
        return RandomPointInCircle(0, r);
    }

    /// <summary>
    /// 随机返回一个以指定点为中心的指定范围内的点坐标
    /// </summary>
    public static Vector2 RandomPointInCircle(Vector2 center, float r)
    {
        return RandomPointInCircle(0, r) + center;
    }
    
    /// <summary>
    /// 根据权重，随机返回数组中的下标
    /// </summary>
    public static int RandomIndexViaWeight(params float[] weights)
    {
        // Walks a cumulative range. For example, weights 1 and 3 sum to 4: a draw below 1 returns
        // 0 and anything else returns 1. The last index is returned without testing, which also
        // absorbs rounding. All-zero weights return the last index, and an empty array returns -1.
        var sum = weights.Sum();
        var randNumber = Random.Shared.NextSingle() * sum;
        for (var i = 0; i < weights.Length - 1; i++)
        {
            if (randNumber < weights[i])
            {
                return i;
            }

            randNumber -= weights[i];
        }

        return weights.Length - 1;
    }
    
    public static bool RandomTest(float prop)
    {
        return Random.Shared.NextSingle() < prop;
    }
    
    public static T RandomSelect<T>(IEnumerable<T> values)
    {
        // Count and ElementAt each enumerate values, so a lazy sequence is walked twice. An empty
        // sequence makes ElementAt(0) throw.
        var index =  RandomRangeInt(0, values.Count());
        return values.ElementAt(index);
    }
    
    public static int RandomSecondViaMinuteBounds(int inclusiveLower, int inclusiveUpper)
    {
        // Both minute bounds are inclusive, so (2, 3) returns 120 or 180.
        return (Random.Shared.Next(inclusiveUpper - inclusiveLower + 1) + inclusiveLower) * 60;
    }
}
