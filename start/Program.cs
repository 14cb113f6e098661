// Starts the game on the engine stand-in: reads project.godot, registers the Steam stand-in as the
// "Steam" singleton, creates the autoloads from their script paths, adds the main scene's root and
// runs the frame loop until the game quits or the given game time has passed.
// Usage: Start [--seconds N] [--user DIR] [game arguments...]
using System;
using System.IO;
using Godot;
using Godot.Bridge;

namespace Start;

public static class Program
{
	public static int Main(string[] args)
	{
		double seconds = double.PositiveInfinity;
		string userDir = Path.Combine(Path.GetTempPath(), "desktop-pet-user");
		var gameArgs = new System.Collections.Generic.List<string>();
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i] == "--seconds" && i + 1 < args.Length)
				seconds = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture);
			else if (args[i] == "--user" && i + 1 < args.Length)
				userDir = args[++i];
			else
				gameArgs.Add(args[i]);
		}
		var tree = Boot(FindProject(), userDir, gameArgs.ToArray());
		StandIn.Run(tree, seconds);
		tree.Finish();
		Console.WriteLine($"Stopped after {tree.FramesDrawn} frames, {tree.Errors.Count} errors.");
		return tree.Errors.Count == 0 ? tree.ExitCode : 1;
	}

	/// <summary>Boots the engine and the game as the engine would load project.godot.</summary>
	public static SceneTree Boot(string projectFile, string userDir, string[] gameArgs)
	{
		var tree = StandIn.Boot(projectFile, userDir, gameArgs);
		ScriptManagerBridge.LookupScriptsInAssembly(typeof(SELVILOR.Core.Main).Assembly);
		Engine.RegisterSingleton("Steam", new SteamStandIn.Steam());
		foreach (var (name, path) in ProjectSettings.Section("autoload"))
		{
			var node = StandIn.InstantiateScript(path.AsString().TrimStart('*'));
			node.Name = name;
			tree.Root.AddChild(node);
		}
		var mainScene = ProjectSettings.GetSetting("application/run/main_scene").AsString();
		tree.CurrentScene = ResourceLoader.Load<PackedScene>(mainScene).Instantiate();
		tree.Root.AddChild(tree.CurrentScene);
		return tree;
	}

	private static string FindProject()
	{
		for (var dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
			if (File.Exists(Path.Combine(dir, "project.godot")))
				return Path.Combine(dir, "project.godot");
		return Path.GetFullPath("project.godot");
	}
}
