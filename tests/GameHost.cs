using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using SELVILOR.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests;

/// <summary>Boots the game as the start does, in a fresh user:// folder, and runs its frames.</summary>
public sealed class GameHost : IDisposable
{
	public SceneTree Tree { get; }
	public string UserDir { get; }
	public SteamStandIn.Steam Steam => (SteamStandIn.Steam)Engine.GetSingleton("Steam");
	public Main Main => (Main)Tree.CurrentScene;

	private GameHost(SceneTree tree, string userDir)
	{
		Tree = tree;
		UserDir = userDir;
	}

	public static string ProjectFile
	{
		get
		{
			for (var dir = AppContext.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
				if (File.Exists(Path.Combine(dir, "project.godot")))
					return Path.Combine(dir, "project.godot");
			throw new FileNotFoundException("project.godot");
		}
	}

	/// <summary>Starts the game; with a userDir from an earlier host it starts again on those saves.</summary>
	public static GameHost Boot(string userDir = null, params string[] args)
	{
		userDir ??= Path.Combine(Path.GetTempPath(), "pet-tests", Guid.NewGuid().ToString("N"));
		ResetStatics();
		var tree = Start.Program.Boot(ProjectFile, userDir, args);
		return new GameHost(tree, userDir);
	}

	/// <summary>A new process starts with the game's static singletons unset; so does each boot here.</summary>
	private static void ResetStatics()
	{
		foreach (var type in typeof(Main).Assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition))
		{
			foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (field.IsLiteral || field.IsInitOnly)
					continue;
				if (typeof(GodotObject).IsAssignableFrom(field.FieldType) || field.FieldType.IsPrimitive)
					field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
			}
		}
	}

	/// <summary>The nodes of type T below a node, internal ones included, leaving out those queued to be freed.</summary>
	public static IEnumerable<T> All<T>(Node node) where T : Node
	{
		foreach (var child in node.GetChildren(true))
		{
			if (child is T t && !child.IsQueuedForDeletion())
				yield return t;
			foreach (var inner in All<T>(child))
				yield return inner;
		}
	}

	public void Frames(int count)
	{
		for (int i = 0; i < count && !Tree.QuitRequested; i++)
			Tree.Step(StandIn.FrameTime);
	}

	public void Run(double seconds) => StandIn.Run(Tree, seconds);

	/// <summary>Runs frames until the condition holds, at most the given game time.</summary>
	public bool RunUntil(Func<bool> condition, double maxSeconds = 30)
	{
		for (double t = 0; t < maxSeconds; t += StandIn.FrameTime)
		{
			if (condition())
				return true;
			Tree.Step(StandIn.FrameTime);
		}
		return condition();
	}

	/// <summary>Closes the game as the engine does at exit, keeping the user folder for a later boot.</summary>
	public void Close()
	{
		if (SceneTree.Current != Tree)
			return;
		// The player closes the window: the engine sends the close request through the tree first.
		if (!Tree.QuitRequested)
			Tree.Root.PropagateNotification((int)Node.NotificationWMCloseRequest);
		Tree.Finish();
	}

	public void Dispose()
	{
		Close();
	}
}
