/*
 * Keeps a tree of named counters addressed by slash paths starting with "root". Adding to a node
 * adds the same amount to each ancestor, so a parent shows the total below it. GetRedPoint creates
 * missing nodes on demand. On each save update only nonzero leaf counts go into the profile, and
 * LoadSave zeroes the tree and replays those leaves through AddRedPointNumber to rebuild the
 * ancestor totals.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI
{
	public partial class RedPointSystem : Node
	{
		public static RedPointSystem Instance = null;
		RedPointNode root;
		public class RedPointNode
		{
			public string name;
			public int number;
			/// <summary>
			/// Receives the new count after a change; handler exceptions are caught and logged in
			/// InvokeNumberChanged.
			/// </summary>
			public Action<int> NumberChanged;

			public void AddNumber(int n)
			{
				number += n;
				// Counts are floored at 0.
				if (number < 0)
					number = 0;
			}

			public void InvokeNumberChanged()
			{
				try
				{
					NumberChanged?.Invoke(number);
				}
				catch (System.Exception e)
				{
					Log.Error(e.ToString());
				}
			}

			public string GetFullPath()
			{
				List<string> path = new List<string>();
				RedPointNode current = this;
				while (true)
				{
					path.Add(current.name);
					// Climbs parent links until one has no target; the root's link points at null,
					// so the loop ends there, giving e.g. "root/bag/new".
					if (current.parent.TryGetTarget(out var root))
					{
						current = root;
					}
					else
						break;
				}
				path.Reverse();
				return string.Join('/', path);
			}

			/// <summary>
			/// Parents are held weakly, while children are held strongly through this list.
			/// </summary>
			public System.WeakReference<RedPointNode> parent = new System.WeakReference<RedPointNode>(null);
			public List<RedPointNode> children = new List<RedPointNode>();
		}

		public override void _Ready()
		{
			Stopwatch stopwatch = new();
			stopwatch.Start();
			base._Ready();
			Instance = this;
			root = new RedPointNode();
			root.name = "root";

			SaveSystem.Instance.UpdateSave += OnUpdateSave;

			stopwatch.Stop();
			Log.Debug($"[RedPointSystem] ready time: {stopwatch.ElapsedMilliseconds} ms");
		}

		public override void _ExitTree()
		{
			base._ExitTree();
			SaveSystem.Instance.UpdateSave -= OnUpdateSave;
		}

		void OnUpdateSave(List<SaveSystem.SaveJsonFile> saveList, SaveSystem.ProfileJsonFile curProfile, int saveIndex)
		{
			SaveRedPoints(curProfile);
		}

		public void AddRedPointNumber(string path, int n = 1)
		{
			var names = path.Split('/');
			// Paths not starting with "root" are ignored without creating anything.
			if (names[0] != "root")
			{
				return;
			}

			var node = GetRedPoint(path);
			// Clamps n so the node stops at zero (count 2 with n = -5 becomes -2), and ancestors
			// lose exactly that amount too.
			if (node.number + n < 0)
				n = -node.number;
			while (true)
			{
				node.AddNumber(n);
				node.InvokeNumberChanged();

				if (!node.parent.TryGetTarget(out var p))
					break;
				node = p;
			}
		}

		public void ClearRedPointNumber(string path)
		{
			var node = GetRedPoint(path);
			// Only leaves are saved, so the leaves below are cleared as well.
			foreach (var child in node.children)
				ClearRedPointNumber(path + "/" + child.name);
			AddRedPointNumber(path, -node.number);
		}

		public RedPointNode GetRedPoint(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return null;

			var names = path.Split('/');
			if (names[0] != "root")
			{
				return null;
			}

			var node = root;
			int i = 0;
			bool has = false;
			// Walks one segment per step, creating each missing child, so "root/a/b" on an empty
			// tree creates a and b; "root" alone returns the root.
			while (i != names.Length - 1)
			{
				has = false;
				foreach (var child in node.children)
				{
					if (child.name == names[i + 1])
					{
						node = child;
						i++;
						has = true;
						break;
					}
				}
				if (!has)
				{
					var newNode = new RedPointNode();
					newNode.name = names[i + 1];
					newNode.number = 0;
					newNode.parent = new WeakReference<RedPointNode>(node);
					node.children.Add(newNode);
					node = newNode;
					i++;
				}
			}

			return node;
		}

		public void SaveRedPoints(SELVILOR.Core.SaveSystem.ProfileJsonFile profile)
		{
			Dictionary<string, int> redPoints = new();
			List<RedPointNode> nodes = new();
			nodes.Add(root);
			while (nodes.Count > 0)
			{
				// Breadth-first walk, with the list used as a queue.
				var node = nodes[0];
				// Inner nodes are not stored, because loading leaves through AddRedPointNumber
				// rebuilds their totals.
				if (node.children.Count == 0 && node.number != 0)
					redPoints.Add(node.GetFullPath(), node.number);
				foreach (var child in node.children)
				{
					nodes.Add(child);
				}
				nodes.RemoveAt(0);
			}
			profile.RedPoints = redPoints;
		}

		public void LoadSave()
		{
			Log.Debug("[RedPointSystem] LoadSave");
			ResetRedPoint();
			var profile = SaveSystem.Instance.CurProfile;
			foreach (var kvp in profile.RedPoints)
			{
				AddRedPointNumber(kvp.Key, kvp.Value);
			}
		}

		public void ResetRedPoint()
		{
			List<RedPointNode> nodes = new();
			nodes.Add(root);
			while (nodes.Count > 0)
			{
				var node = nodes[0];
				// Every count is zeroed and listeners are notified, but the nodes themselves stay
				// in the tree.
				node.AddNumber(-node.number);
				node.InvokeNumberChanged();
				foreach (var child in node.children)
				{
					nodes.Add(child);
				}
				nodes.RemoveAt(0);
			}
		}
	}
}
