// Part of the engine stand-in: resources. Art, sound, themes and shaders the repo lacks load as
// blank placeholders; a missing scene "res://x/y_z.tscn" instantiates the script class named YZ,
// or, for the few scenes not named after their class, the class a table gives (SceneRoots).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class RefCounted : GodotObject
{
	public new class MethodName : GodotObject.MethodName { }
	public new class PropertyName : GodotObject.PropertyName { }
	public new class SignalName : GodotObject.SignalName { }
}

public partial class Resource : RefCounted
{
	public new class MethodName : RefCounted.MethodName { }
	public new class PropertyName : RefCounted.PropertyName { }
	public new class SignalName : RefCounted.SignalName
	{
	}

	public string ResourcePath { get; set; } = "";
}

public partial class Texture : Resource
{
}

public partial class Texture2D : Texture
{
	internal Vector2I BlankSize = new(64, 64);

	public Vector2 GetSize() => BlankSize;
}

public partial class ImageTexture : Texture2D
{
	public static ImageTexture CreateFromImage(Image image) => new() { BlankSize = new Vector2I(image.GetWidth(), image.GetHeight()) };
}

public partial class CompressedTexture2D : Texture2D
{
}

public partial class Image : Resource
{
	public enum Format : long
	{
		L8, La8, R8, Rg8, Rgb8, Rgba8,
	}

	private int _width;
	private int _height;

	public static Image CreateFromData(int width, int height, bool useMipmaps, Format format, byte[] data) =>
		new() { _width = width, _height = height };

	public int GetWidth() => _width;
	public int GetHeight() => _height;
}

public partial class AudioStream : Resource
{
	/// <summary>Blank sounds last one second.</summary>
	public virtual double GetLength() => 1.0;
}

public partial class AudioStreamWav : AudioStream
{
}

public partial class AudioStreamOggVorbis : AudioStream
{
}

public partial class Theme : Resource
{
}

public partial class LabelSettings : Resource
{
}

public partial class Material : Resource
{
}

public partial class Shader : Resource
{
}

public partial class ShaderMaterial : Material
{
	private readonly Dictionary<string, Variant> _parameters = new();

	public Shader Shader { get; set; }

	public void SetShaderParameter(StringName param, Variant value) => _parameters[param] = value;
	public Variant GetShaderParameter(StringName param) => _parameters.GetValueOrDefault(param);
}

public partial class Shape2D : Resource
{
	public virtual Rect2 GetRect() => new(Vector2.Zero, Vector2.Zero);
}

public partial class RectangleShape2D : Shape2D
{
	public Vector2 Size { get; set; } = new(20, 20);

	public override Rect2 GetRect() => new(-Size / 2, Size);
}

public partial class PackedScene : Resource
{
	public enum GenEditState : long
	{
		Disabled, Instance, Main, MainInherited,
	}

	/// <summary>The script class whose node roots this scene, when one is known.</summary>
	internal Type RootType;

	/// <summary>Makes the root of a scene a test has added (StandIn.AddScene).</summary>
	internal Func<Node> MakeRoot;

	public bool CanInstantiate() => true;

	public Node Instantiate(GenEditState editState = GenEditState.Disabled) => Make(typeof(Node));

	public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Make(typeof(T));

	private Node Make(Type asked)
	{
		Node node;
		if (MakeRoot != null)
			node = MakeRoot();
		else
		{
			var type = RootType != null && asked.IsAssignableFrom(RootType) ? RootType : asked;
			if (type.IsAbstract)
				type = typeof(Node);
			node = (Node)Activator.CreateInstance(type, true);
		}
		// The root is named as the scene file names it ("gm_window.tscn" gives "GmWindow").
		node.Name = ResourcePath == "" ? node.GetType().Name : ResourceLoader.SceneRootName(ResourcePath);
		Placeholders.FillExports(node, instantiating: true);
		return node;
	}
}

public static class ResourceLoader
{
	public enum CacheMode : long
	{
		Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep,
	}

	public enum ThreadLoadStatus : long
	{
		InvalidResource, InProgress, Failed, Loaded,
	}

	private static readonly Dictionary<string, Resource> Cache = new();
	internal static readonly Dictionary<string, Func<Node>> AddedScenes = new();
	private static readonly Dictionary<string, int> Requested = new();

	private static readonly string[] BlankKinds = { ".png", ".jpg", ".jpeg", ".webp", ".svg", ".wav", ".ogg", ".mp3", ".tres", ".res", ".theme", ".gdshader", ".shader", ".ttf", ".otf", ".atlas", ".skel", ".json" };

	public static bool Exists(string path, string typeHint = "")
	{
		if (ProjectSettings.FileExists(path))
			return true;
		if (path.EndsWith(".tscn") || path.EndsWith(".scn"))
			return AddedScenes.ContainsKey(path) || SceneRootType(path) != null;
		return BlankKinds.Any(path.EndsWith);
	}

	public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse) => Load<Resource>(path, typeHint, cacheMode);

	public static T Load<T>(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse) where T : class
	{
		if (cacheMode != CacheMode.Ignore && Cache.TryGetValue(path, out var cached) && cached is T typed)
			return typed;
		var resource = Make(path, typeof(T));
		if (resource == null)
		{
			GD.PushError($"Resource file not found: {path} (expected type: {typeof(T).Name})");
			return null;
		}
		Cache[path] = resource;
		return resource as T;
	}

	private static Resource Make(string path, Type asked)
	{
		if (path.EndsWith(".tscn") || path.EndsWith(".scn"))
		{
			var rootType = SceneRootType(path);
			return new PackedScene { ResourcePath = path, RootType = rootType, MakeRoot = AddedScenes.GetValueOrDefault(path) };
		}
		if (path.EndsWith(".cs"))
			return new CSharpScript(path);
		if (!BlankKinds.Any(path.EndsWith) && !ProjectSettings.FileExists(path))
			return null;
		Type type = asked;
		if (asked.IsAbstract || asked == typeof(Resource))
		{
			type = path switch
			{
				_ when path.EndsWith(".png") || path.EndsWith(".jpg") || path.EndsWith(".webp") || path.EndsWith(".svg") => typeof(CompressedTexture2D),
				_ when path.EndsWith(".wav") => typeof(AudioStreamWav),
				_ when path.EndsWith(".ogg") || path.EndsWith(".mp3") => typeof(AudioStreamOggVorbis),
				_ when path.EndsWith(".gdshader") || path.EndsWith(".shader") => typeof(Shader),
				_ when path.EndsWith(".theme") => typeof(Theme),
				_ => typeof(Resource),
			};
			if (!asked.IsAssignableFrom(type))
				return null;
		}
		var resource = (Resource)Activator.CreateInstance(type, true);
		resource.ResourcePath = path;
		return resource;
	}

	/// <summary>
	/// Scenes whose name doesn't name their root's class, by path or by the member exporting them,
	/// and the class their .tscn roots them with.
	/// </summary>
	internal static readonly Dictionary<string, string> SceneRoots = new()
	{
		["res://scenes/npc/wild_npc_"] = "WildNpc",
		["res://effects/curtain_toy/"] = "Node2D",
		["_itemScene"] = "ChestItem",
		["_verticalPartScene"] = "TextureRect",
	};

	/// <summary>The scene "res://x/y_z.tscn" is rooted by the script class named YZ, if there is one.</summary>
	internal static Type SceneRootType(string path)
	{
		var known = SceneRoots.FirstOrDefault(root => path.StartsWith(root.Key)).Value;
		return known == null ? Bridge.ScriptManagerBridge.FindByName(SceneRootName(path)) : ClassNamed(known);
	}

	internal static Type ClassNamed(string name) => Bridge.ScriptManagerBridge.FindByName(name) ?? typeof(Node).Assembly.GetType("Godot." + name);

	/// <summary>"res://x/y_z.tscn" gives "YZ".</summary>
	internal static string SceneRootName(string path)
	{
		var file = System.IO.Path.GetFileNameWithoutExtension(path);
		return string.Concat(file.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
	}

	/// <summary>A scene missing from the project, as a test supplies it: its root node, exports set.</summary>
	internal static void AddScene(string path, Func<Node> makeRoot)
	{
		AddedScenes[path] = makeRoot;
		Cache.Remove(path);
	}

	public static Error LoadThreadedRequest(string path, string typeHint = "", bool useSubThreads = false, CacheMode cacheMode = CacheMode.Reuse)
	{
		Requested[path] = 0;
		return Error.Ok;
	}

	public static ThreadLoadStatus LoadThreadedGetStatus(string path, Collections.Array progress = null)
	{
		if (!Requested.TryGetValue(path, out var polls))
			return ThreadLoadStatus.InvalidResource;
		// A threaded load takes at least one frame: the first poll finds it still in progress.
		Requested[path] = polls + 1;
		if (polls == 0)
			return ThreadLoadStatus.InProgress;
		progress?.Add(1.0);
		return Exists(path) ? ThreadLoadStatus.Loaded : ThreadLoadStatus.Failed;
	}

	public static Resource LoadThreadedGet(string path)
	{
		Requested.Remove(path);
		return Load(path);
	}
}

/// <summary>A C# script resource: instantiating it makes a node of the script's class.</summary>
public partial class CSharpScript : Resource
{
	public CSharpScript()
	{
	}

	internal CSharpScript(string path)
	{
		ResourcePath = path;
	}
}
