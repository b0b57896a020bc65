// Stand-in for the Godot 4 C# API's Node: the node tree (children, names, paths, FindChild), the
// lifecycle (_EnterTree parents first, _Ready children first and once, _ExitTree children first),
// processing switches, QueueFree, CreateTween and the way to the SceneTree and Viewport.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Godot.Collections;

namespace Godot
{
	public partial class Node : GodotObject
	{
		public new class SignalName : GodotObject.SignalName { }

		public enum InternalMode { Disabled = 0 }

		private static readonly ConcurrentDictionary<(Type, string), bool> Overrides = new();
		private static int _nameCounter;

		private readonly System.Collections.Generic.List<Node> _children = new();
		private Node _parent;
		private StringName _name = "";
		private SceneTree _tree;
		private bool _readyNotified;
		private bool _readyFirst = true;
		private bool? _process;

		public StringName Name
		{
			get => _name;
			set
			{
				_name = value ?? "";
				_parent?.ValidateChildName(this, false);
			}
		}

		/// <summary>
		/// Owner is plain state in this stub: any node is accepted and it is never cleared. Godot
		/// refuses an owner that is not an ancestor, and its RemoveChild can set the owner to null.
		/// </summary>
		public Node Owner { get; set; }

		public virtual void _EnterTree() { }
		public virtual void _ExitTree() { }
		public virtual void _Ready() { }
		public virtual void _Process(double delta) { }
		public virtual void _PhysicsProcess(double delta) { }

		// --- tree ---

		public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
		{
			if (node._parent != null)
			{
				GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
				return;
			}
			node._parent = this;
			_children.Add(node);
			ValidateChildName(node, forceReadableName);
			if (_tree != null)
			{
				node.PropagateEnterTree(_tree);
				if (_readyNotified)
					node.PropagateReady();
			}
		}

		public void RemoveChild(Node node)
		{
			if (node._parent != this)
			{
				GD.PushError($"Cannot remove child '{node.Name}' as it is not a child of '{Name}'.");
				return;
			}
			if (node._tree != null)
				node.PropagateExitTree();
			_children.Remove(node);
			node._parent = null;
		}

		public Node GetParent() => _parent;
		public Array<Node> GetChildren(bool includeInternal = false) => new Array<Node>(_children);
		public int GetChildCount(bool includeInternal = false) => _children.Count;

		public Node GetChild(int idx, bool includeInternal = false)
		{
			if (idx < 0)
				idx += _children.Count;
			if (idx < 0 || idx >= _children.Count)
			{
				GD.PushError($"Index p_index = {idx} is out of bounds ({_children.Count}).");
				return null;
			}
			return _children[idx];
		}

		public Node GetNode(NodePath path)
		{
			var node = GetNodeOrNull(path);
			if (node == null)
				GD.PushError($"Node not found: \"{path}\" (relative to \"{GetPathText()}\").");
			return node;
		}

		public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
		public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

		public Node GetNodeOrNull(NodePath path)
		{
			string text = path?.ToString().Split(':')[0];
			if (string.IsNullOrEmpty(text))
				return null;
			Node current = this;
			if (path.IsAbsolute())
			{
				if (_tree == null)
					return null;
				current = null;
			}
			foreach (var part in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
			{
				if (current == null)
					current = _tree.Root.Name == part ? _tree.Root : null;
				else if (part == "..")
					current = current._parent;
				else if (part != ".")
					current = current._children.FirstOrDefault(c => c._name == part);
				if (current == null)
					return null;
			}
			return current;
		}

		// Pattern with '*' and '?' wildcards; with owned, only nodes that have an owner (nodes of a scene).
		public Node FindChild(string pattern, bool recursive = true, bool owned = true)
		{
			var regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
			return FindChild(regex, recursive, owned);
		}

		private Node FindChild(Regex regex, bool recursive, bool owned)
		{
			foreach (var child in _children)
			{
				if (owned && child.Owner == null)
					continue;
				if (regex.IsMatch(child._name))
					return child;
				if (recursive && child.FindChild(regex, true, owned) is Node found)
					return found;
			}
			return null;
		}

		public bool IsInsideTree() => _tree != null;
		public SceneTree GetTree() => _tree;

		/// <summary>
		/// This walks the parent chain even when the node is outside the tree, so a detached node
		/// under a Viewport still finds it. Godot's GetViewport gives null outside the tree.
		/// </summary>
		public Viewport GetViewport()
		{
			for (Node node = this; node != null; node = node._parent)
				if (node is Viewport viewport)
					return viewport;
			return null;
		}

		public void QueueFree() => (_tree ?? SceneTree.Current).QueueDelete(this);

		public Tween CreateTween() => (_tree ?? SceneTree.Current).CreateTween(this);

		public void SetProcess(bool enable) => _process = enable;
		/// <summary>
		/// This gives the delta passed to the last Step, which is the frame time. Godot returns the
		/// fixed physics tick instead.
		/// </summary>
		public double GetPhysicsProcessDeltaTime() => (_tree ?? SceneTree.Current)?.LastDelta ?? 0;

		public void PrintTreePretty() => GD.Print(PrettyLines("", true).TrimEnd('\n'));

		private string PrettyLines(string indent, bool last)
		{
			string text = indent + (last ? " ┖╴" : " ┠╴") + _name + "\n";
			for (int i = 0; i < _children.Count; i++)
				text += _children[i].PrettyLines(indent + (last ? "   " : " ┃ "), i == _children.Count - 1);
			return text;
		}

		// --- stand-in internals ---

		// Processing is on when the script overrides the callback, unless switched.
		internal bool ProcessOn => _process ?? Overridden("_Process");
		internal bool PhysicsProcessOn => Overridden("_PhysicsProcess");

		private bool Overridden(string method) => Overrides.GetOrAdd((GetType(), method), key =>
			key.Item1.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public, new[] { typeof(double) }).DeclaringType != typeof(Node));

		internal System.Collections.Generic.List<Node> ChildList => _children;

		private void ValidateChildName(Node child, bool readable)
		{
			string name = child._name;
			bool taken(string n) => _children.Any(c => c != child && c._name == n);
			if (name.Length > 0 && !taken(name))
				return;
			string baseName = name.Length > 0 ? name : child.GetType().Name;
			if (readable)
			{
				int serial = 2;
				while (taken(baseName + serial))
					serial++;
				child._name = baseName + serial;
			}
			else
				child._name = $"@{baseName}@{++_nameCounter}";
		}

		private string GetPathText() => _parent == null ? (_tree != null ? "/" + _name : _name) : _parent.GetPathText() + "/" + _name;

		internal void PropagateEnterTree(SceneTree tree)
		{
			_tree = tree;
			EngineCall.Run(_EnterTree);
			foreach (var child in _children.ToArray())
				if (child._parent == this && child._tree == null)
					child.PropagateEnterTree(tree);
		}

		internal void PropagateReady()
		{
			_readyNotified = true;
			foreach (var child in _children.ToArray())
				if (child._parent == this && child._tree != null)
					child.PropagateReady();
			if (_readyFirst && _tree != null)
			{
				_readyFirst = false;
				NotifyReady();
				EngineCall.Run(_Ready);
			}
		}

		internal virtual void NotifyReady() { }

		private void PropagateExitTree()
		{
			for (int i = _children.Count - 1; i >= 0; i--)
				if (i < _children.Count && _children[i]._tree != null)
					_children[i].PropagateExitTree();
			EngineCall.Run(_ExitTree);
			if (_tree.CurrentScene == this)
				_tree.CurrentScene = null;
			_readyNotified = false;
			_tree = null;
		}

		internal override void FreeCore()
		{
			_parent?.RemoveChild(this);
			while (_children.Count > 0)
			{
				var child = _children[^1];
				RemoveChild(child);
				child.Free();
			}
			base.FreeCore();
		}
	}
}
