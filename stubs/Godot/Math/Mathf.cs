// Part of the engine stand-in (plain replacement for GodotSharp): scalar math helpers.
using System;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;
    public const float E = MathF.E;
    public const float Epsilon = 1e-6f;

    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Log(float s) => MathF.Log(s);
    public static double Log(double s) => Math.Log(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);

    public static float Abs(float s) => MathF.Abs(s);
    public static int Abs(int s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);

    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;

    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float RadToDeg(float rad) => rad * (180f / Pi);

    public static float Floor(float s) => MathF.Floor(s);
    public static float Ceil(float s) => MathF.Ceiling(s);
    // Same as GodotSharp: MathF.Round default (halves go to the even neighbour).
    public static float Round(float s) => MathF.Round(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);

    public static int Sign(float s) => s > 0f ? 1 : s < 0f ? -1 : 0;
    public static int Sign(int s) => s > 0 ? 1 : s < 0 ? -1 : 0;

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true; // also covers equal infinities
        float tolerance = Epsilon * MathF.Abs(a);
        if (tolerance < Epsilon) tolerance = Epsilon;
        return MathF.Abs(a - b) < tolerance;
    }

    public static bool IsZeroApprox(float s) => MathF.Abs(s) < Epsilon;
}
