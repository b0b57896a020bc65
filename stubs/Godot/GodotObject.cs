// Stand-in for the Godot 4 C# API's object model: GodotObject (signal table, Connect/EmitSignal,
// ToSignal, CallDeferred, metadata, Free, IsInstanceValid), RefCounted, Callable, SignalAwaiter
// and the Error enum. Like the engine, calls the engine makes into game code (lifecycle methods,
// signal handlers, deferred calls, async continuations) log an exception and carry on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Godot
{
	/// <summary>
	/// Signals are plain per-object lists keyed by name, filled by Connect, AddSignalHandler and
	/// ToSignal and run by EmitSignal; unlike Godot, which reports an error for a signal the object
	/// does not define, any signal name is accepted here.
	/// </summary>
	public enum Error
	{
		Ok = 0,
		FileNotFound = 7,
		FileCantOpen = 12,
		FileCantWrite = 13,
		CantOpen = 19,
		CantCreate = 20,
		InvalidParameter = 31,
		ParseError = 43,
	}

	public partial class GodotObject : IDisposable
	{
		public class SignalName { }
		public class MethodName { }

		private sealed class Connection
		{
			public Delegate Handler;
			public Callable Callable;
			public SignalAwaiter Awaiter;
			public GodotObject AwaiterTarget;
		}

		private Dictionary<string, List<Connection>> _signals;
		private Dictionary<string, Variant> _meta;
		private bool _freed;

		public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;

		public void Free() => FreeCore();

		internal virtual void FreeCore()
		{
			_freed = true;
			_signals = null;
		}

		/// <summary>
		/// Does nothing in this stub; in Godot, Dispose releases the object's native instance.
		/// </summary>
		public void Dispose() { }

		// --- signals ---

		private List<Connection> Connections(string signal)
		{
			_signals ??= new Dictionary<string, List<Connection>>();
			if (!_signals.TryGetValue(signal, out var list))
				_signals[signal] = list = new List<Connection>();
			return list;
		}

		protected void AddSignalHandler(StringName signal, Delegate handler) =>
			Connections(signal).Add(new Connection { Handler = handler });

		protected void RemoveSignalHandler(StringName signal, Delegate handler)
		{
			var list = Connections(signal);
			int index = list.FindIndex(c => c.Handler != null && c.Handler.Equals(handler));
			if (index >= 0)
				list.RemoveAt(index);
		}

		/// <summary>
		/// The flags argument is ignored here, so deferred and one-shot connections run as plain
		/// ones, unlike Godot.
		/// </summary>
		public Error Connect(StringName signal, Callable callable, uint flags = 0)
		{
			if (IsConnected(signal, callable))
			{
				GD.PushError($"Signal '{signal}' is already connected to '{callable.Method}'.");
				return Error.InvalidParameter;
			}
			Connections(signal).Add(new Connection { Callable = callable });
			return Error.Ok;
		}

		public void Disconnect(StringName signal, Callable callable)
		{
			int index = Connections(signal).FindIndex(c => c.Handler == null && c.Awaiter == null && c.Callable.Equals(callable));
			if (index < 0)
				GD.PushError($"Attempt to disconnect a nonexistent connection from signal '{signal}'.");
			else
				Connections(signal).RemoveAt(index);
		}

		public bool IsConnected(StringName signal, Callable callable) =>
			Connections(signal).Any(c => c.Handler == null && c.Awaiter == null && c.Callable.Equals(callable));

		public Error EmitSignal(StringName signal, params Variant[] args)
		{
			// Returns Ok even for a signal the object does not define, where Godot reports an
			// error and returns Error.Unavailable.
			if (_signals == null || !_signals.TryGetValue(signal, out var list))
				return Error.Ok;
			foreach (var connection in list.ToArray())
			{
				if (!list.Contains(connection))
					continue;
				var target = connection.Handler?.Target as GodotObject ?? connection.AwaiterTarget ?? connection.Callable.Target;
				if (target != null && !IsInstanceValid(target))
				{
					// Godot drops the connections of a freed object.
					list.Remove(connection);
					continue;
				}
				if (connection.Awaiter != null)
				{
					list.Remove(connection);
					EngineCall.Run(() => connection.Awaiter.Complete(args));
				}
				else if (connection.Handler != null)
					EngineCall.Run(() => EngineCall.Unwrapped(() => connection.Handler.DynamicInvoke(
						EngineCall.Arguments(connection.Handler.Method, args, $"signal '{signal}'"))));
				else
					EngineCall.Run(() => connection.Callable.Call(args));
			}
			return Error.Ok;
		}

		public SignalAwaiter ToSignal(GodotObject source, StringName signal)
		{
			var awaiter = new SignalAwaiter();
			source.Connections(signal).Add(new Connection { Awaiter = awaiter, AwaiterTarget = this });
			return awaiter;
		}

		// --- calls ---

		public Variant CallDeferred(StringName method, params Variant[] args)
		{
			SceneTree.Current.QueueDeferredCall(this, method, args);
			return default;
		}

		internal object CallMethod(string method, Variant[] args)
		{
			var info = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
				.FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
			if (info == null)
				throw new MissingMethodException($"{GetType().Name} has no method '{method}' taking {args.Length} argument(s).");
			var arguments = EngineCall.Arguments(info, args, $"method '{method}'");
			return EngineCall.Unwrapped(() => info.Invoke(info.IsStatic ? null : this, arguments));
		}

		// --- metadata ---

		public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);

		public Variant GetMeta(StringName name, Variant @default = default)
		{
			if (_meta != null && _meta.TryGetValue(name, out var value))
				return value;
			if (@default.Obj == null)
				GD.PushError($"The object does not have any 'meta' values with the key '{name}'.");
			return @default;
		}

		public void SetMeta(StringName name, Variant value) => (_meta ??= new Dictionary<string, Variant>())[name] = value;

		public string Tr(StringName message, StringName context = null) => TranslationServer.Translate(message, context);
	}

	public partial class RefCounted : GodotObject { }

	public readonly struct Callable
	{
		public Callable(GodotObject target, StringName method)
		{
			Target = target;
			Method = method;
		}

		public GodotObject Target { get; }
		public StringName Method { get; }

		internal Variant Call(params Variant[] args) => new Variant(Target.CallMethod(Method, args));

		public bool Equals(Callable other) => ReferenceEquals(Target, other.Target) && Method == other.Method;
	}

	// Completes on the next emission of the signal it was made for; the result is that emission's arguments.
	public class SignalAwaiter : INotifyCompletion
	{
		private Action _continuation;
		private Variant[] _result;

		public bool IsCompleted { get; private set; }

		public SignalAwaiter GetAwaiter() => this;
		public Variant[] GetResult() => _result;
		public void OnCompleted(Action continuation) => _continuation = continuation;

		internal void Complete(Variant[] args)
		{
			_result = args;
			IsCompleted = true;
			_continuation?.Invoke();
		}
	}

	// Runs the engine's calls into game code: arguments converted to the parameter types, exceptions
	// logged rather than thrown, and async continuations queued to run in the next frame.
	internal static class EngineCall
	{
		internal static readonly FrameSynchronizationContext Context = new();

		internal static void Run(Action call)
		{
			var previous = SynchronizationContext.Current;
			SynchronizationContext.SetSynchronizationContext(Context);
			try { call(); }
			catch (Exception e) { GD.PushError($"Unhandled exception: {e}"); }
			finally { SynchronizationContext.SetSynchronizationContext(previous); }
		}

		internal static object[] Arguments(MethodInfo method, Variant[] args, string what)
		{
			var parameters = method.GetParameters();
			if (parameters.Length != args.Length)
				throw new ArgumentException($"{what}: {method.Name} takes {parameters.Length} argument(s), got {args.Length}.");
			var converted = new object[args.Length];
			for (int i = 0; i < args.Length; i++)
				converted[i] = VariantConvert.To(args[i], parameters[i].ParameterType);
			return converted;
		}

		// Reflection wraps what the called method throws; this rethrows the original.
		internal static object Unwrapped(Func<object> call)
		{
			try { return call(); }
			catch (TargetInvocationException e)
			{
				ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}
	}

	// Godot's main thread runs posted async continuations once per frame.
	internal sealed class FrameSynchronizationContext : SynchronizationContext
	{
		private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue = new();

		public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

		internal void RunPending()
		{
			while (_queue.TryDequeue(out var item))
				EngineCall.Run(() => item.Callback(item.State));
		}
	}
}
