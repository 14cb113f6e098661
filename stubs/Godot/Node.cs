// Part of the engine stand-in: nodes, their tree, paths and lifecycle. Children that a missing
// scene would hold are made blank on first GetNode, and [Export] members a scene would set get
// blank placeholders when its scene is instantiated or it first enters the tree.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Node : GodotObject
{
	public const long NotificationEnterTree = 10;
	public const long NotificationExitTree = 11;
	public const long NotificationReady = 13;
	public const long NotificationPhysicsProcess = 16;
	public const long NotificationProcess = 17;
	public const long NotificationParented = 18;
	public const long NotificationUnparented = 19;
	public const long NotificationWMCloseRequest = 1006;
	public const long NotificationCrash = 2012;

	public new class MethodName : GodotObject.MethodName
	{
	}

	public new class PropertyName : GodotObject.PropertyName
	{
	}

	public new class SignalName : GodotObject.SignalName
	{
		public static readonly StringName Ready = "ready";
		public static readonly StringName TreeEntered = "tree_entered";
		public static readonly StringName TreeExiting = "tree_exiting";
		public static readonly StringName TreeExited = "tree_exited";
		public static readonly StringName ChildEnteredTree = "child_entered_tree";
		public static readonly StringName ChildExitingTree = "child_exiting_tree";
	}

	public enum ProcessModeEnum : long
	{
		Inherit,
		Pausable,
		WhenPaused,
		Always,
		Disabled,
	}

	public enum InternalMode : long
	{
		Disabled,
		Front,
		Back,
	}

	private StringName _name;
	private Node _parent;
	private readonly List<Node> _children = new();
	private readonly HashSet<Node> _internalChildren = new();
	private SceneTree _tree;
	private bool _readyCalled;
	private bool _exportsFilled;
	private bool _queuedForDeletion;
	private bool _processingInput = true;

	public event Action TreeExiting
	{
		add => Connect(SignalName.TreeExiting, Callable.From(value));
		remove => Disconnect(SignalName.TreeExiting, Callable.From(value));
	}

	public event Action TreeExited
	{
		add => Connect(SignalName.TreeExited, Callable.From(value));
		remove => Disconnect(SignalName.TreeExited, Callable.From(value));
	}

	public StringName Name
	{
		get => _name ??= GetType().Name;
		set
		{
			_name = value;
			if (_parent != null)
				_name = _parent.UniqueChildName(this, value);
		}
	}

	public ProcessModeEnum ProcessMode { get; set; } = ProcessModeEnum.Inherit;

	public virtual void _Ready()
	{
	}

	public virtual void _EnterTree()
	{
	}

	public virtual void _ExitTree()
	{
	}

	public virtual void _Process(double delta)
	{
	}

	public virtual void _PhysicsProcess(double delta)
	{
	}

	public virtual void _Input(InputEvent @event)
	{
	}

	public virtual void _UnhandledInput(InputEvent @event)
	{
	}

	public Node GetParent() => _parent;
	public SceneTree GetTree() => _tree;
	public bool IsInsideTree() => _tree != null;
	public bool IsNodeReady() => _readyCalled;
	public void RequestReady() => _readyCalled = false;
	public bool IsQueuedForDeletion() => _queuedForDeletion;

	public Viewport GetViewport()
	{
		for (var node = _parent; node != null; node = node._parent)
			if (node is Viewport viewport)
				return viewport;
		return this as Viewport ?? _tree?.Root;
	}

	public Window GetWindow()
	{
		for (var node = this; node != null; node = node._parent)
			if (node is Window window)
				return window;
		return _tree?.Root;
	}

	public void SetProcessInput(bool enable) => _processingInput = enable;

	public double GetProcessDeltaTime() => _tree?.ProcessDelta ?? 0;

	public Tween CreateTween()
	{
		var tween = new Tween(this);
		(_tree ?? SceneTree.Current)?.AddTween(tween);
		return tween;
	}

	// ---------------------------------------------------------------- children

	public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
	{
		// Godot prints this error and returns without adding, but this stub throws.
		if (node._parent != null)
			throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
		node._parent = this;
		// A clash always gets a number suffix here (Label, Label2, Label3), whatever
		// forceReadableName says. Godot uses that form only when forceReadableName is true and
		// otherwise makes a name with '@' signs.
		node._name = UniqueChildName(node, node.Name);
		_children.Add(node);
		if (@internal != InternalMode.Disabled)
			_internalChildren.Add(node);
		node.SafeNotify((int)NotificationParented);
		if (_tree != null)
		{
			node.PropagateEnterTree(_tree);
			EmitSignal(SignalName.ChildEnteredTree, node);
			node.PropagateReady();
		}
	}

	public void RemoveChild(Node node)
	{
		// Godot prints this error and returns, but this stub throws.
		if (node._parent != this)
			throw new InvalidOperationException($"Can't remove child '{node.Name}', it's not a child of '{Name}'.");
		bool wasInTree = node._tree != null;
		if (wasInTree)
		{
			EmitSignal(SignalName.ChildExitingTree, node);
			node.PropagateExitTree();
		}
		_children.Remove(node);
		_internalChildren.Remove(node);
		node._parent = null;
		node.SafeNotify((int)NotificationUnparented);
		if (wasInTree)
			node.EmitSignal(SignalName.TreeExited);
	}

	private IEnumerable<Node> VisibleChildren(bool includeInternal) =>
		includeInternal ? _children : _children.Where(c => !_internalChildren.Contains(c));

	public int GetChildCount(bool includeInternal = false)
	{
		FillBlankListedChildren();
		return VisibleChildren(includeInternal).Count();
	}

	public Collections.Array<Node> GetChildren(bool includeInternal = false)
	{
		if (_inReady && !_listedChildrenFilled)
		{
			_listedChildrenFilled = true;
			Placeholders.FillListedChildren(this);
		}
		FillBlankListedChildren();
		return new(VisibleChildren(includeInternal).ToList());
	}

	private bool _inReady;
	private bool _listedChildrenFilled;
	private static readonly Stack<Node> ReadyRunning = new();

	/// <summary>A blank node whose children a script lists in its _Ready gets those its scene would hold.</summary>
	private void FillBlankListedChildren()
	{
		if (!_isBlank || _listedChildrenFilled || _children.Count > 0 || ReadyRunning.Count == 0 || !ReadyRunning.Peek().IsAncestorOf(this))
			return;
		_listedChildrenFilled = true;
		Placeholders.FillListedChildrenOf(ReadyRunning.Peek(), this);
	}

	public Node GetChild(int idx, bool includeInternal = false)
	{
		var list = VisibleChildren(includeInternal).ToList();
		if (idx < 0)
			idx += list.Count;
		// An index still out of range after the negative wrap gives null silently. Godot also
		// reports an error.
		return idx >= 0 && idx < list.Count ? list[idx] : null;
	}

	public T GetChildOrNull<T>(int idx, bool includeInternal = false) where T : class => GetChild(idx, includeInternal) as T;

	public int GetIndex(bool includeInternal = false) => _parent == null ? -1 : _parent.VisibleChildren(includeInternal).ToList().IndexOf(this);

	public void MoveChild(Node childNode, int toIndex)
	{
		_children.Remove(childNode);
		if (toIndex < 0)
			toIndex += _children.Count + 1;
		// Out-of-range indexes are clamped here, where Godot reports an error and leaves the order
		// as it is.
		_children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
	}

	public bool IsAncestorOf(Node node)
	{
		for (var p = node?._parent; p != null; p = p._parent)
			if (p == this)
				return true;
		return false;
	}

	internal IEnumerable<Node> AllChildren => _children;

	private StringName UniqueChildName(Node child, string wanted)
	{
		wanted = string.IsNullOrEmpty(wanted) ? child.GetType().Name : wanted;
		var name = wanted;
		for (int i = 2; _children.Any(c => c != child && c._name == name); i++)
			name = wanted + i;
		return name;
	}

	// ---------------------------------------------------------------- paths

	public Node GetNode(NodePath path) => GetNodeOrCreate(path, typeof(Node));

	public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNodeOrCreate(path, typeof(T));

	public Node GetNodeOrNull(NodePath path) => Resolve(path);

	private Node Resolve(NodePath path)
	{
		string text = path?.NodePart ?? "";
		if (text.Length == 0 || text == ".")
			return this;
		Node node = this;
		if (text.StartsWith('/'))
		{
			node = _tree?.RootHolder;
			if (node == null)
				return null;
			text = text.TrimStart('/');
		}
		foreach (var segment in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
		{
			node = segment switch
			{
				"." => node,
				".." => node._parent,
				_ => node._children.FirstOrDefault(c => c.Name == segment),
			};
			if (node == null)
				return null;
		}
		return node;
	}

	/// <summary>
	/// Finds the node; a relative path that a missing scene would hold is filled with blank nodes,
	/// the last one of the asked type.
	/// </summary>
	private Node GetNodeOrCreate(NodePath path, Type type)
	{
		var found = Resolve(path);
		if (found != null)
		{
			if (!type.IsInstanceOfType(found) && found._isBlank && type.IsSubclassOf(typeof(Node)))
				return found.ReplaceBlankWith(type);
			return found;
		}
		var text = path?.NodePart ?? "";
		if (text.StartsWith('/') || text.Contains(".."))
		{
			GD.PushError($"Node not found: \"{text}\" (relative to \"{Name}\").");
			return null;
		}
		var segments = text.Split('/', StringSplitOptions.RemoveEmptyEntries);
		Node node = this;
		for (int i = 0; i < segments.Length; i++)
		{
			var next = node._children.FirstOrDefault(c => c.Name == segments[i]);
			if (next == null)
			{
				var blankType = i == segments.Length - 1 && type != typeof(Node) ? type : BlankIntermediateType(node);
				next = CreateBlank(blankType, segments[i]);
				node.AddChild(next);
			}
			node = next;
		}
		return node;
	}

	private static Type BlankIntermediateType(Node parent) => parent is Control ? typeof(Control) : parent is Node2D or Viewport ? typeof(Node2D) : typeof(Node);

	private bool _isBlank;

	/// <summary>Made by the stand-in for a node a scene would hold.</summary>
	internal bool IsBlank => _isBlank;

	internal static Node CreateBlank(Type type, string name)
	{
		if (type.IsAbstract || !type.IsSubclassOf(typeof(Node)) && type != typeof(Node))
			type = typeof(Node);
		var node = (Node)Activator.CreateInstance(type, true);
		node._name = name;
		node._isBlank = true;
		return node;
	}

	/// <summary>A blank node made for one type is asked for as another: it becomes that type.</summary>
	private Node ReplaceBlankWith(Type type)
	{
		var replacement = CreateBlank(type, Name);
		var parent = _parent;
		int index = parent._children.IndexOf(this);
		foreach (var child in _children.ToList())
		{
			RemoveChild(child);
			replacement.AddChild(child);
		}
		parent.RemoveChild(this);
		parent.AddChild(replacement);
		parent.MoveChild(replacement, index);
		return replacement;
	}

	/// <summary>A plain name that a missing scene would hold is made blank, as GetNode does.</summary>
	public Node FindChild(string pattern, bool recursive = true, bool owned = true)
	{
		// owned is ignored here and passed on unused, so nodes without an owner match too. In
		// Godot, owned set to true checks only descendants that have an owner.
		var found = FindChildren(pattern, "", recursive, owned).FirstOrDefault();
		if (found == null && pattern.Length > 0 && pattern.IndexOfAny(new[] { '*', '?' }) < 0)
		{
			found = CreateBlank(BlankIntermediateType(this), pattern);
			AddChild(found);
		}
		return found;
	}

	public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
	{
		var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
		var result = new List<Node>();
		void Walk(Node node)
		{
			foreach (var child in node.VisibleChildren(false))
			{
				if (regex.IsMatch(child.Name) && (type == "" || IsOfClass(child, type)))
					result.Add(child);
				if (recursive)
					Walk(child);
			}
		}
		Walk(this);
		if (result.Count == 0)
			result = Placeholders.MakeNumberedChildren(this, pattern, type);
		return new Collections.Array<Node>(result);
	}

	private static bool IsOfClass(Node node, string className)
	{
		for (var t = node.GetType(); t != null; t = t.BaseType)
			if (t.Name == className)
				return true;
		return false;
	}

	public Node FindParent(string pattern)
	{
		var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
		for (var node = _parent; node != null; node = node._parent)
			if (regex.IsMatch(node.Name))
				return node;
		return null;
	}

	/// <summary>
	/// flags is handed down to the children's copies but otherwise unused. In Godot it chooses
	/// whether signals, groups and scripts are copied.
	/// </summary>
	public Node Duplicate(int flags = 15)
	{
		var copy = (Node)Activator.CreateInstance(GetType(), true);
		copy._name = Name;
		copy._isBlank = _isBlank;
		PropertyAccess.CopyState(this, copy);
		// A copy is a new node: it gets its own exports and its own _ready.
		copy._readyCalled = copy._exportsFilled = copy._queuedForDeletion = false;
		foreach (var child in _children.Where(c => !_internalChildren.Contains(c)))
			copy.AddChild(child.Duplicate(flags));
		return copy;
	}

	// ---------------------------------------------------------------- lifecycle

	public void QueueFree()
	{
		if (_queuedForDeletion)
			return;
		_queuedForDeletion = true;
		SceneTree.QueueDelete(this);
	}

	internal void FreeNow()
	{
		_parent?.RemoveChild(this);
		PropagateFree();
	}

	private void PropagateFree()
	{
		foreach (var child in _children.ToList())
			child.PropagateFree();
		MarkFreed();
	}

	internal void PropagateEnterTree(SceneTree tree)
	{
		_tree = tree;
		if (!_exportsFilled)
		{
			_exportsFilled = true;
			Placeholders.FillExports(this);
		}
		SceneTree.Guard(_EnterTree);
		SafeNotify((int)NotificationEnterTree);
		EmitSignal(SignalName.TreeEntered);
		foreach (var child in _children.ToList())
			if (child._parent == this && child._tree == null)
				child.PropagateEnterTree(tree);
	}

	internal void PropagateReady()
	{
		foreach (var child in _children.ToList())
			if (child._parent == this)
				child.PropagateReady();
		if (_readyCalled || _tree == null)
			return;
		_readyCalled = true;
		SafeNotify((int)NotificationReady);
		_inReady = true;
		ReadyRunning.Push(this);
		SceneTree.Guard(_Ready);
		ReadyRunning.Pop();
		_inReady = false;
		EmitSignal(SignalName.Ready);
	}

	internal void PropagateExitTree()
	{
		foreach (var child in _children.ToList())
			if (child._tree != null)
				child.PropagateExitTree();
		SceneTree.Guard(_ExitTree);
		EmitSignal(SignalName.TreeExiting);
		SafeNotify((int)NotificationExitTree);
		_tree = null;
	}

	public void PropagateNotification(int what)
	{
		SafeNotify(what);
		foreach (var child in _children.ToList())
			child.PropagateNotification(what);
	}

	/// <summary>Whether the node runs now, from its process mode and the tree's pause.</summary>
	public bool CanProcess()
	{
		if (_tree == null)
			return false;
		var mode = ProcessMode;
		for (var node = _parent; mode == ProcessModeEnum.Inherit && node != null; node = node._parent)
			mode = node.ProcessMode;
		return mode switch
		{
			ProcessModeEnum.Disabled => false,
			ProcessModeEnum.Always => true,
			ProcessModeEnum.WhenPaused => _tree.Paused,
			_ => !_tree.Paused,
		};
	}

	internal virtual void EngineProcess(double delta)
	{
	}

	internal void ProcessFrame(double delta)
	{
		if (!CanProcess())
			return;
		EngineProcess(delta);
		SafeNotify((int)NotificationProcess);
		SceneTree.Guard(() => _Process(delta));
	}

	internal void PhysicsFrame(double delta)
	{
		if (!CanProcess())
			return;
		SafeNotify((int)NotificationPhysicsProcess);
		SceneTree.Guard(() => _PhysicsProcess(delta));
	}

	internal void DeliverInput(InputEvent @event)
	{
		if (!CanProcess() || !_processingInput)
			return;
		SceneTree.Guard(() => _Input(@event));
	}

	internal void DeliverUnhandledInput(InputEvent @event)
	{
		if (!CanProcess() || !_processingInput)
			return;
		SceneTree.Guard(() => _UnhandledInput(@event));
	}

	public override string ToString() => $"{Name}:<{GetType().Name}#{GetInstanceId()}>";
}
