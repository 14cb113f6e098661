/*
 * Prints console messages stamped with the system date-time and the drawn-frame count; Error uses
 * the engine's error stream.
 */
using Godot;

namespace SELVILOR.Misc;

public class Log
{
    public static void Debug(string ctx)
    {
        GD.Print($"[{Time.GetDatetimeStringFromSystem()}][F:{Engine.GetFramesDrawn()}] {ctx}");
    }

    public static void Error(string ctx)
    {
        GD.PrintErr($"[{Time.GetDatetimeStringFromSystem()}][F:{Engine.GetFramesDrawn()}] {ctx}");
    }
}
