// Part of the engine stand-in: what the engine does before a game's code runs. It reads
// project.godot, sets up res:// and user://, the audio buses and a fresh scene tree with its root
// window, and runs frames.
using System;
using System.IO;

namespace Godot;

public static class StandIn
{
	public const double FrameTime = 1.0 / 60;

	/// <summary>Starts the engine for the project file; user:// is userDir.</summary>
	public static SceneTree Boot(string projectFile, string userDir, string[] cmdlineArgs = null)
	{
		SceneTree.Current?.Finish();
		ProjectSettings.Load(projectFile);
		OS.UserDir = userDir;
		Directory.CreateDirectory(OS.UserDir);
		OS.CmdlineArgs = cmdlineArgs ?? System.Array.Empty<string>();
		OS.Opened.Clear();
		ResourceLoader.AddedScenes.Clear();
		Input.Reset();
		Engine.TimeScale = 1;
		var layout = ProjectSettings.GetSetting("audio/buses/default_bus_layout", "res://default_bus_layout.tres").AsString();
		if (File.Exists(ProjectSettings.GlobalizePath(layout)))
			AudioServer.LoadLayout(ProjectSettings.GlobalizePath(layout));
		var tree = new SceneTree();
		var size = ProjectSettings.GetSetting("display/window/size/viewport_width", 1152).AsInt32();
		var height = ProjectSettings.GetSetting("display/window/size/viewport_height", 648).AsInt32();
		tree.Root.Size = new Vector2I(size, height);
		return tree;
	}

	/// <summary>Makes a node of the C# script at a res:// path, as an autoload entry names it.</summary>
	public static Node InstantiateScript(string path)
	{
		var type = Bridge.ScriptManagerBridge.FindByPath(path) ?? throw new FileNotFoundException("No script class at " + path);
		return (Node)Activator.CreateInstance(type, true);
	}

	/// <summary>
	/// Supplies a scene the project lacks whose root is not named after its script class (for
	/// example a script reused with other exported values): instantiating it calls makeRoot.
	/// Scenes added this way last until the next Boot.
	/// </summary>
	public static void AddScene(string path, Func<Node> makeRoot) => ResourceLoader.AddScene(path, makeRoot);

	/// <summary>Runs frames until the given game time has passed or the game quits.</summary>
	public static void Run(SceneTree tree, double seconds, double frameTime = FrameTime)
	{
		for (double t = 0; t < seconds && !tree.QuitRequested; t += frameTime)
			tree.Step(frameTime);
	}
}
