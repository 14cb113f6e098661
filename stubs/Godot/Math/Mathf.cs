// Part of the engine stand-in (plain replacement for GodotSharp): scalar math helpers.
using System;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;

    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Log(float s) => MathF.Log(s);

    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;

    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float RadToDeg(float rad) => rad * (180f / Pi);

    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
}
