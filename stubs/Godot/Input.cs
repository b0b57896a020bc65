// Stand-in for the Godot 4 C# API's Input singleton (actions pressed / just pressed / released and
// strengths, axes and vectors, the pointer position, joypad vibration state), GD (print, errors,
// random numbers, Load) and RandomNumberGenerator.
using System;
using System.Text.RegularExpressions;

namespace Godot
{
	/// <summary>
	/// Action state changes only through ActionPress and ActionRelease, since no device input
	/// reaches this stub, and EndFrame clears the just-pressed flags.
	/// </summary>
	public static class Input
	{
		private sealed class ActionState
		{
			public bool Pressed, JustPressed;
			public float Strength;
		}

		private static readonly System.Collections.Generic.Dictionary<string, ActionState> Actions = new();
		private static readonly System.Collections.Generic.Dictionary<int, (float Weak, float Strong)> Vibrations = new();

		internal static Vector2 MousePosition { get; private set; }

		private static ActionState State(StringName action)
		{
			if (!Actions.TryGetValue(action, out var state))
				Actions[action] = state = new ActionState();
			return state;
		}

		public static void ActionPress(StringName action, float strength = 1f)
		{
			var state = State(action);
			if (!state.Pressed)
				state.JustPressed = true;
			state.Pressed = true;
			state.Strength = strength;
		}

		public static void ActionRelease(StringName action)
		{
			var state = State(action);
			state.Pressed = false;
			state.Strength = 0f;
		}

		/// <summary>
		/// exactMatch is ignored here; in Godot it makes extra modifier keys fail the match.
		/// </summary>
		public static bool IsActionPressed(StringName action, bool exactMatch = false) => State(action).Pressed;
		public static bool IsActionJustPressed(StringName action, bool exactMatch = false) => State(action).JustPressed;
		internal static float GetActionStrength(StringName action, bool exactMatch = false) => State(action).Strength;

		public static float GetAxis(StringName negativeAction, StringName positiveAction) =>
			GetActionStrength(positiveAction) - GetActionStrength(negativeAction);

		// A negative deadzone means the actions' own, which is InputMap's default of 0.5.
		public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1f)
		{
			var vector = new Vector2(GetAxis(negativeX, positiveX), GetAxis(negativeY, positiveY));
			if (deadzone < 0f)
				deadzone = 0.5f;
			float length = vector.Length();
			if (length <= deadzone)
				return Vector2.Zero;
			if (length > 1f)
				return vector / length;
			return vector * ((length - deadzone) / (1f - deadzone) / length);
		}

		public static void WarpMouse(Vector2 position) => MousePosition = position;

		/// <summary>
		/// duration is ignored here, so vibration lasts until StopJoyVibration; Godot stops it
		/// after duration seconds when duration is above zero.
		/// </summary>
		public static void StartJoyVibration(int device, float weakMagnitude, float strongMagnitude, float duration = 0f) =>
			Vibrations[device] = (weakMagnitude, strongMagnitude);

		public static void StopJoyVibration(int device) => Vibrations.Remove(device);

		public static Vector2 GetJoyVibrationStrength(int device) =>
			Vibrations.TryGetValue(device, out var v) ? new Vector2(v.Weak, v.Strong) : Vector2.Zero;

		// End of a frame: "just" flags last one frame.
		internal static void EndFrame()
		{
			foreach (var state in Actions.Values)
				state.JustPressed = false;
		}

		internal static void Reset()
		{
			Actions.Clear();
			Vibrations.Clear();
			MousePosition = Vector2.Zero;
		}
	}

	public static class GD
	{
		private static readonly object RandomLock = new();
		private static Random _random = new();

		public static void Print(string what) => Console.WriteLine(what);
		public static void PrintErr(string what) => Console.Error.WriteLine(what);

		// BBCode tags are markup for the editor's output panel; the console gets the plain text.
		public static void PrintRich(string what) => Console.WriteLine(Regex.Replace(what, @"\[/?[a-z_]+(=[^\]]*)?\]", ""));

		public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
		public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

		public static float Randf()
		{
			lock (RandomLock)
				return _random.NextSingle();
		}

		public static uint Randi()
		{
			lock (RandomLock)
				return (uint)_random.NextInt64(0, 1L << 32);
		}

		// Both ends included, in either order.
		public static int RandRange(int from, int to)
		{
			lock (RandomLock)
				return Math.Min(from, to) + _random.Next(Math.Abs(to - from) + 1);
		}

		public static double RandRange(double from, double to)
		{
			lock (RandomLock)
				return from + (to - from) * _random.NextDouble();
		}

		public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
	}

	public partial class RandomNumberGenerator : RefCounted
	{
		private Random _random = new();
		private ulong _seed;

		internal ulong Seed
		{
			get => _seed;
			set
			{
				_seed = value;
				// System.Random stands in for Godot's PCG generator, so a given seed yields a
				// different sequence than in Godot.
				_random = new Random(unchecked((int)(value ^ (value >> 32))));
			}
		}

		public void Randomize() => Seed = (ulong)Random.Shared.NextInt64();
		public float RandfRange(float from, float to) => from + (to - from) * _random.NextSingle();
		public int RandiRange(int from, int to) => Math.Min(from, to) + _random.Next(Math.Abs(to - from) + 1);
	}
}
