// Part of the engine stand-in: the engine's singletons. Time is the loop's own clock, which starts
// at the wall clock and advances with each frame; display, audio and rendering keep plain state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot;

public enum Error : long
{
	Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5,
	OutOfMemory = 6, FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10,
	FileAlreadyInUse = 11, FileCantOpen = 12, FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15,
	FileCorrupt = 16, FileMissingDependencies = 17, FileEof = 18, CantOpen = 19, CantCreate = 20,
	QueryFailed = 21, AlreadyInUse = 22, Locked = 23, Timeout = 24, CantConnect = 25, CantResolve = 26,
	ConnectionError = 27, CantAcquireResource = 28, CantFork = 29, InvalidData = 30, InvalidParameter = 31,
	AlreadyExists = 32, DoesNotExist = 33, DatabaseCantRead = 34, DatabaseCantWrite = 35, CompilationFailed = 36,
	MethodNotFound = 37, LinkFailed = 38, ScriptFailed = 39, CyclicLink = 40, InvalidDeclaration = 41,
	DuplicateSymbol = 42, ParseError = 43, Busy = 44, Skip = 45, Help = 46, Bug = 47, PrinterOnFire = 48,
}

public static class GD
{
	private static readonly Random Rng = new();

	public static void Print(string what) => Console.WriteLine(what);
	public static void Print(params object[] what) => Console.WriteLine(string.Concat(what.Select(Str)));
	public static void PrintErr(string what) => Console.Error.WriteLine(what);
	public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
	public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

	private static string Str(object o) => o switch
	{
		null => "<null>",
		bool b => b ? "true" : "false",
		Variant v => v.ToString(),
		_ => Convert.ToString(o, CultureInfo.InvariantCulture),
	};

	public static float Randf() => Rng.NextSingle();
	public static int RandRange(int from, int to) => Rng.Next(Math.Min(from, to), Math.Max(from, to) + 1);
	public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}

public static class Engine
{
	private static readonly Dictionary<string, GodotObject> Singletons = new();

	public static double TimeScale { get; set; } = 1;

	public static GodotObject GetSingleton(StringName name) => Singletons.GetValueOrDefault(name);
	public static void RegisterSingleton(StringName name, GodotObject instance) => Singletons[name] = instance;
	/// <summary>
	/// Always false here; the engine returns true inside the editor.
	/// </summary>
	public static bool IsEditorHint() => false;
	public static ulong GetFramesDrawn() => (ulong)(SceneTree.Current?.FramesDrawn ?? 0);
	public static void SetTimeScale(double timeScale) => TimeScale = timeScale;
}

public static class Time
{
	private static double _offset;

	/// <summary>Moves the loop's clock on by one frame.</summary>
	internal static void Advance(double seconds) => _offset += seconds;

	/// <summary>Moves the clock on without running frames, as when the program is closed and started later.</summary>
	public static void Skip(double seconds) => _offset += seconds;

	private static DateTime Now => DateTime.UtcNow.AddSeconds(_offset);

	public static double GetUnixTimeFromSystem() => (Now - DateTime.UnixEpoch).TotalSeconds;

	public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false)
	{
		var time = utc ? Now : Now.ToLocalTime();
		return time.ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
	}
}

public static class OS
{
	private static string _userDir = Path.Combine(Path.GetTempPath(), "godot-user");

	public static string Locale { get; set; } = "en_US";
	public static string[] CmdlineArgs { get; set; } = System.Array.Empty<string>();
	public static List<string> Opened { get; } = new();

	internal static string UserDir
	{
		get => _userDir;
		set => _userDir = Path.GetFullPath(value);
	}

	public static string GetLocale() => Locale;
	public static string GetLocaleLanguage() => Locale.Split('_')[0];
	/// <summary>
	/// Systems other than Windows and macOS all report Linux here; the engine names Android, the
	/// BSDs and others as such.
	/// </summary>
	public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
	public static string GetUserDataDir() => _userDir;
	public static string[] GetCmdlineArgs() => CmdlineArgs;
	public static int GetProcessId() => Environment.ProcessId;

	/// <summary>Opening a file or address is recorded; nothing is launched.</summary>
	public static Error ShellOpen(string uri)
	{
		Opened.Add(uri);
		return Error.Ok;
	}
}

public static class ProjectSettings
{
	private static readonly Dictionary<string, Variant> Settings = new();
	private static string _resDir = Directory.GetCurrentDirectory();

	/// <summary>Reads project.godot: "[section]" heads and "key=value" lines.</summary>
	public static void Load(string projectFile)
	{
		Settings.Clear();
		_resDir = Path.GetDirectoryName(Path.GetFullPath(projectFile));
		string section = "";
		foreach (var raw in File.ReadAllLines(projectFile))
		{
			var line = raw.Trim();
			if (line.Length == 0 || line.StartsWith(';'))
				continue;
			if (line.StartsWith('[') && line.EndsWith(']'))
			{
				section = line[1..^1];
				continue;
			}
			int eq = line.IndexOf('=');
			if (eq < 0)
				continue;
			var key = line[..eq].Trim();
			Settings[section.Length > 0 ? section + "/" + key : key] = ParseValue(line[(eq + 1)..].Trim());
		}
	}

	private static Variant ParseValue(string text)
	{
		if (text.StartsWith('"') && text.EndsWith('"') && text.Length >= 2)
			return Regex.Unescape(text[1..^1]);
		if (text == "true" || text == "false")
			return text == "true";
		if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
			return l;
		if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
			return d;
		return text;
	}

	/// <summary>The [section] entries as key and value, in file order.</summary>
	public static IEnumerable<KeyValuePair<string, Variant>> Section(string section) =>
		Settings.Where(p => p.Key.StartsWith(section + "/")).Select(p => new KeyValuePair<string, Variant>(p.Key[(section.Length + 1)..], p.Value));

	public static Variant GetSetting(string name, Variant defaultValue = default) => Settings.TryGetValue(name, out var v) ? v : defaultValue;

	public static string GlobalizePath(string path)
	{
		if (path.StartsWith("res://"))
			return Path.Combine(_resDir, path[6..]).Replace('\\', '/');
		if (path.StartsWith("user://"))
			return Path.Combine(OS.UserDir, path[7..]).Replace('\\', '/');
		return path;
	}

	internal static bool FileExists(string path) => File.Exists(GlobalizePath(path));
}

public static class TranslationServer
{
	private static string _locale = "en";

	public static void SetLocale(string locale) => _locale = locale;
	public static string GetLocale() => _locale;
	/// <summary>
	/// Returns the message unchanged; the engine looks it up in the loaded translations for the
	/// locale.
	/// </summary>
	public static string Translate(StringName message, StringName context = null) => message;
}

public static class RenderingServer
{
	/// <summary>
	/// Fixed strings here; the engine reports the renderer and driver in use, such as forward_plus
	/// and vulkan.
	/// </summary>
	public static string GetCurrentRenderingMethod() => "stand-in";
	public static string GetCurrentRenderingDriverName() => "none";
}

public static class DisplayServer
{
	public enum WindowMode : long
	{
		Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen,
	}

	public enum HandleType : long
	{
		DisplayHandle, WindowHandle, WindowView, OpenglContext, EglDisplay, EglConfig,
	}

	public const int MainWindowId = 0;

	/// <summary>One screen; a taskbar of 48 px at the bottom leaves the rest usable.</summary>
	public static Vector2I ScreenSize { get; set; } = new(1920, 1080);
	public static string Clipboard { get; private set; } = "";
	public static Vector2[] MousePassthrough { get; private set; } = System.Array.Empty<Vector2>();

	private static Window Main => SceneTree.Current?.Root;

	/// <summary>
	/// One screen only; the screen arguments below are ignored.
	/// </summary>
	public static int GetScreenCount() => 1;
	public static Vector2I ScreenGetSize(int screen = -1) => ScreenSize;
	public static Vector2I ScreenGetPosition(int screen = -1) => Vector2I.Zero;
	public static Rect2I ScreenGetUsableRect(int screen = -1) => new(Vector2I.Zero, new Vector2I(ScreenSize.X, ScreenSize.Y - 48));
	public static Vector2I MouseGetPosition() => (Vector2I)Input.MouseScreenPosition;
	/// <summary>
	/// Kept in memory only; the engine uses the system clipboard.
	/// </summary>
	public static void ClipboardSet(string clipboard) => Clipboard = clipboard;
	public static string ClipboardGet() => Clipboard;

	/// <summary>
	/// These calls ignore windowId and act on the current tree's root window; with no tree they
	/// read zero and change nothing.
	/// </summary>
	public static Vector2I WindowGetPosition(int windowId = MainWindowId) => Main?.Position ?? Vector2I.Zero;
	public static void WindowSetPosition(Vector2I position, int windowId = MainWindowId)
	{
		if (Main != null)
			Main.Position = position;
	}
	public static Vector2I WindowGetSize(int windowId = MainWindowId) => Main?.Size ?? Vector2I.Zero;
	public static void WindowSetSize(Vector2I size, int windowId = MainWindowId)
	{
		if (Main != null)
			Main.Size = size;
	}
	public static WindowMode WindowGetMode(int windowId = MainWindowId) => (WindowMode)(long)(Main?.Mode ?? Window.ModeEnum.Windowed);
	/// <summary>
	/// Only stores the region; the engine makes mouse input outside it pass through the window.
	/// </summary>
	public static void WindowSetMousePassthrough(Vector2[] region, int windowId = MainWindowId) => MousePassthrough = region;

	/// <summary>The main window's native handle: a fixed number the desktop stand-in keeps styles for.</summary>
	public static long WindowGetNativeHandle(HandleType handleType, int windowId = MainWindowId) => 0x20000 + windowId;
}

public static class AudioServer
{
	private sealed class Bus
	{
		public string Name;
		public float VolumeDb;
	}

	private static readonly List<Bus> Buses = new() { new Bus { Name = "Master" } };

	/// <summary>Reads the bus names ("bus/N/name") of a bus layout resource; Master is bus 0.</summary>
	public static void LoadLayout(string path)
	{
		Buses.RemoveRange(1, Buses.Count - 1);
		foreach (Match m in Regex.Matches(File.ReadAllText(path), "bus/(\\d+)/name\\s*=\\s*&?\"([^\"]*)\""))
		{
			int index = int.Parse(m.Groups[1].Value);
			while (Buses.Count <= index)
				Buses.Add(new Bus { Name = "" });
			Buses[index].Name = m.Groups[2].Value;
		}
	}

	public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName);
	/// <summary>
	/// An out-of-range index throws here and in the getter; the engine prints an error, and its
	/// getter returns 0.
	/// </summary>
	public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx].VolumeDb = volumeDb;
	public static float GetBusVolumeDb(int busIdx) => Buses[busIdx].VolumeDb;
}
