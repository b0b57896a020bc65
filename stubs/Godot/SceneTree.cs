// Stand-in for the Godot 4 C# API's main loop: SceneTree (root window, frames, deferred calls,
// deletion queue, scene changes, quit), the core of Viewport/Window/SubViewport (visible rectangle,
// pointer position, texture; the camera part is in Viewport.Camera.cs), Timer, Tween and
// PropertyTweener. A frame is SceneTree.Step(delta), in the order the team contract gives.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Godot
{
	public partial class MainLoop : GodotObject { }

	public partial class SceneTree : MainLoop
	{
		public new class SignalName : MainLoop.SignalName
		{
			public static readonly StringName ProcessFrame = "process_frame";
		}

		public new class MethodName : MainLoop.MethodName
		{
			public static readonly StringName ChangeSceneToFile = "ChangeSceneToFile";
		}

		// Stand-in only: the last tree created.
		public static SceneTree Current { get; private set; }

		private readonly Queue<(GodotObject Target, StringName Method, Variant[] Args)> _deferred = new();
		private readonly List<Node> _deleteQueue = new();
		private readonly List<Tween> _tweens = new();
		private Node _pendingScene;
		private Node _previousScene;

		// A new tree is a new run: input and the resource cache start empty.
		public SceneTree()
		{
			Current = this;
			Input.Reset();
			ResourceLoader.ClearCache();
			Root = new Window { Name = "root" };
			Root.PropagateEnterTree(this);
			Root.PropagateReady();
		}

		public Window Root { get; }
		public Node CurrentScene { get; internal set; }
		public bool QuitRequested { get; private set; }
		public int ExitCode { get; private set; }

		internal double LastDelta { get; private set; } = 1.0 / 60.0;

		/// <summary>
		/// This only sets the flags, so frames keep running if Step is called again. Godot ends the
		/// main loop after the current frame.
		/// </summary>
		public void Quit(int exitCode = 0)
		{
			QuitRequested = true;
			ExitCode = exitCode;
		}

		public Error ChangeSceneToFile(string path)
		{
			var scene = ResourceLoader.Load<PackedScene>(path);
			if (scene == null)
			{
				GD.PushError($"ChangeSceneToFile: failed to load scene '{path}'.");
				return Error.CantOpen;
			}
			return ChangeSceneToPacked(scene);
		}

		// As in Godot 4.4: the old scene leaves the tree now and CurrentScene is null until the end
		// of the frame, when the old scene is freed and the new one added.
		internal Error ChangeSceneToPacked(PackedScene packedScene)
		{
			var scene = packedScene.Instantiate();
			if (scene == null)
				return Error.CantCreate;
			if (_pendingScene != null)
				QueueDelete(_pendingScene);
			if (CurrentScene != null)
			{
				_previousScene = CurrentScene;
				CurrentScene.GetParent().RemoveChild(CurrentScene);
			}
			_pendingScene = scene;
			return Error.Ok;
		}

		// Stand-in only: runs one frame.
		public void Step(double delta)
		{
			LastDelta = delta;
			// Timers and audio players advance first, ahead of physics. A Godot Timer in its
			// default idle mode ticks during the process step.
			foreach (var node in NodesInTree())
				if (node is Timer timer && Alive(timer))
					timer.Tick(delta);
				else if (node is AudioStreamPlayer player && Alive(player))
					player.Advance(delta);
			foreach (var node in NodesInTree())
				if (Alive(node) && node.PhysicsProcessOn)
					EngineCall.Run(() => node._PhysicsProcess(delta));
			EmitSignal(SignalName.ProcessFrame);
			foreach (var node in NodesInTree())
				if (Alive(node) && node.ProcessOn)
					EngineCall.Run(() => node._Process(delta));
			EngineCall.Context.RunPending();
			foreach (var tween in _tweens.ToArray())
				if (!tween.Advance(delta))
					_tweens.Remove(tween);
			while (_deferred.Count > 0)
			{
				var (target, method, args) = _deferred.Dequeue();
				if (IsInstanceValid(target))
					EngineCall.Run(() => target.CallMethod(method, args));
			}
			while (_deleteQueue.Count > 0)
			{
				var batch = _deleteQueue.ToArray();
				_deleteQueue.Clear();
				foreach (var node in batch)
					if (IsInstanceValid(node))
						node.Free();
			}
			if (_pendingScene != null)
			{
				if (_previousScene != null && IsInstanceValid(_previousScene))
					_previousScene.Free();
				_previousScene = null;
				CurrentScene = _pendingScene;
				_pendingScene = null;
				Root.AddChild(CurrentScene);
			}
			Input.EndFrame();
		}

		private bool Alive(Node node) => IsInstanceValid(node) && node.GetTree() == this;

		private List<Node> NodesInTree()
		{
			var nodes = new List<Node>();
			void Walk(Node node)
			{
				nodes.Add(node);
				foreach (var child in node.ChildList)
					Walk(child);
			}
			Walk(Root);
			return nodes;
		}

		internal void QueueDeferredCall(GodotObject target, StringName method, Variant[] args) => _deferred.Enqueue((target, method, args));

		internal void QueueDelete(Node node)
		{
			if (!_deleteQueue.Contains(node))
				_deleteQueue.Add(node);
		}

		internal Tween CreateTween(Node boundNode)
		{
			var tween = new Tween(boundNode);
			_tweens.Add(tween);
			return tween;
		}
	}

	public partial class Viewport : Node
	{
		private ViewportTexture _texture;

		public bool TransparentBg { get; set; }

		/// <summary>
		/// Every viewport, SubViewports included, reports the same Input.MousePosition. Godot gives
		/// the pointer in that viewport's own coordinates.
		/// </summary>
		public Vector2 GetMousePosition() => Input.MousePosition;

		public Rect2 GetVisibleRect() => new Rect2(Vector2.Zero, PixelSize);

		public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);

		internal virtual Vector2I PixelSize => DisplayServer.WindowGetSize();
	}

	public partial class Window : Viewport { }

	public partial class SubViewport : Viewport
	{
		public Vector2I Size { get; set; } = new Vector2I(512, 512);

		internal override Vector2I PixelSize => Size;
	}

	public partial class Timer : Node
	{
		public new class SignalName : Node.SignalName
		{
			public static readonly StringName Timeout = "timeout";
		}

		public event Action Timeout
		{
			add => AddSignalHandler(SignalName.Timeout, value);
			remove => RemoveSignalHandler(SignalName.Timeout, value);
		}

		private bool _running;

		public double WaitTime { get; set; } = 1.0;
		public bool OneShot { get; set; }
		public bool Autostart { get; set; }
		internal double TimeLeft { get; private set; }

		internal void Start(double timeSec = -1)
		{
			if (!IsInsideTree())
			{
				GD.PushError("Timer was not added to the SceneTree. Either add it or set autostart to true.");
				return;
			}
			if (timeSec > 0)
				WaitTime = timeSec;
			TimeLeft = WaitTime;
			_running = true;
		}

		internal void Stop()
		{
			TimeLeft = 0;
			_running = false;
		}

		internal override void NotifyReady()
		{
			if (Autostart)
			{
				Start();
				Autostart = false;
			}
		}

		internal void Tick(double delta)
		{
			if (!_running)
				return;
			TimeLeft -= delta;
			if (TimeLeft < 0)
			{
				if (OneShot)
					Stop();
				else
					TimeLeft += WaitTime;
				EmitSignal(SignalName.Timeout);
			}
		}
	}

	// Steps run one after another (Godot's default); property values interpolate linearly.
	public partial class Tween : RefCounted
	{
		public new class SignalName : RefCounted.SignalName
		{
			public static readonly StringName Finished = "finished";
		}

		private readonly Node _boundNode;
		private readonly List<PropertyTweener> _steps = new();
		private int _current;
		private bool _running = true;
		private bool _parallel;

		internal Tween(Node boundNode) { _boundNode = boundNode; }

		public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
		{
			var tweener = new PropertyTweener(@object, property.ToString().TrimStart(':'), finalVal, duration);
			_steps.Add(tweener);
			return tweener;
		}

		/// <summary>
		/// This makes every step run together, earlier ones too. In Godot it applies only to
		/// tweeners appended after the call.
		/// </summary>
		public Tween SetParallel(bool parallel = true)
		{
			_parallel = parallel;
			return this;
		}

		public bool IsRunning() => _running;
		public void Kill() => _running = false;

		// False once the tween is over (finished or killed).
		internal bool Advance(double delta)
		{
			if (!_running || (_boundNode != null && !IsInstanceValid(_boundNode)))
				return _running = false;
			if (_boundNode != null && !_boundNode.IsInsideTree())
				return true;
			// Parallel steps all advance by the frame's time; the tween ends with the longest.
			if (_parallel)
			{
				bool busy = false;
				foreach (PropertyTweener step in _steps)
					busy |= step.Advance(delta) < 0;
				if (busy)
					return true;
			}
			while (!_parallel && _current < _steps.Count)
			{
				delta = _steps[_current].Advance(delta);
				if (delta < 0)
					return true;
				_current++;
			}
			_running = false;
			EmitSignal(SignalName.Finished);
			return false;
		}
	}

	public partial class PropertyTweener : RefCounted
	{
		private readonly GodotObject _target;
		private readonly PropertyInfo _property;
		private readonly object _final;
		private readonly double _duration;
		private object _initial;
		private double _elapsed;

		internal PropertyTweener(GodotObject target, string property, Variant finalVal, double duration)
		{
			_target = target;
			_property = target.GetType().GetProperty(property) ?? target.GetType().GetProperty(TextResource.PascalCase(property))
				?? throw new ArgumentException($"Type {target.GetType().Name} has no property '{property}'.");
			_final = VariantConvert.To(finalVal, _property.PropertyType);
			_duration = duration;
		}

		// Returns the time left over after this step ends, or -1 while it is still running.
		internal double Advance(double delta)
		{
			if (!IsInstanceValid(_target))
				return delta;
			_initial ??= _property.GetValue(_target);
			_elapsed += delta;
			double weight = _duration <= 0 ? 1 : Math.Min(_elapsed / _duration, 1);
			EngineCall.Run(() => _property.SetValue(_target, Interpolate(_initial, _final, weight)));
			return _elapsed >= _duration ? _elapsed - _duration : -1;
		}

		/// <summary>
		/// Only float, double, int, Vector2 and Color interpolate here. Any other property type
		/// holds its start value and jumps to the final one when the step ends, while Godot
		/// interpolates more Variant types.
		/// </summary>
		private static object Interpolate(object from, object to, double weight) => (from, to) switch
		{
			(float a, float b) => (float)(a + (b - a) * weight),
			(double a, double b) => a + (b - a) * weight,
			(int a, int b) => (int)Math.Round(a + (b - a) * weight),
			(Vector2 a, Vector2 b) => a.Lerp(b, (float)weight),
			(Color a, Color b) => a.Lerp(b, (float)weight),
			_ => weight >= 1 ? to : from
		};
	}
}
