// Part of the engine stand-in (plain replacement for GodotSharp): UTF-8 string helpers.
using System.Text;

namespace Godot;

public static class StringExtensions
{
    public static byte[] ToUtf8Buffer(this string s) => Encoding.UTF8.GetBytes(s);
}
