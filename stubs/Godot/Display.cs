// Stand-in for the Godot 4 C# API's device and text/shader resources: DisplayServer (screen and
// window sizes, window mode, safe area), OS, Engine, ThemeDB with its fallback Font, TranslationServer,
// Shader/Material/ShaderMaterial, and the TextServer/HorizontalAlignment enums DrawString takes.
// All plain state: no screen, no text shaping, no shader runs, no translations ship.
using System;
using System.Collections.Generic;

namespace Godot
{
	public static class DisplayServer
	{
		public enum WindowMode
		{
			Windowed = 0,
			Fullscreen = 3
		}

		// One screen, filled by the window: both are 1280x720 until the window is resized.
		private static Vector2I _size = new Vector2I(1280, 720);
		private static WindowMode _mode = WindowMode.Windowed;

		public static Vector2I ScreenGetSize(int screen = -1) => _size;

		public static Vector2I WindowGetSize(int windowId = 0) => _size;

		public static void WindowSetSize(Vector2I size, int windowId = 0) => _size = size;

		// No notch or rounded corners: the whole screen is safe.
		public static Rect2I GetDisplaySafeArea() => new Rect2I(Vector2I.Zero, _size);

		public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;

		public static WindowMode WindowGetMode(int windowId = 0) => _mode;

		public static bool IsTouchscreenAvailable() => false;
	}

	public static class OS
	{
		// The stand-in runs as a desktop Linux build.
		private static readonly HashSet<string> Features = new() { "pc", "linux", Environment.Is64BitProcess ? "64" : "32" };

		public static string GetName() => "Linux";

		public static string GetModelName() => "GenericDevice";

		public static bool HasFeature(string tagName) => Features.Contains(tagName);
	}

	public static class Engine
	{
		// 0 means no frame cap; the host's loop decides its own pace.
		public static int MaxFps { get; set; }
	}

	public partial class Font : Resource
	{
		internal Font() { }
	}

	public static class ThemeDB
	{
		private static Font _fallbackFont;

		public static Font GetFallbackFont() => _fallbackFont ??= new Font();
	}

	public static class TranslationServer
	{
		// No translation ships, so a message is its own translation.
		public static StringName Translate(StringName message, StringName context = null) => message;
	}

	public partial class Shader : Resource { }

	public partial class Material : Resource { }

	public partial class ShaderMaterial : Material
	{
		public Shader Shader { get; set; }

		// No shader runs and nothing reads a parameter back, so the value is not kept.
		public void SetShaderParameter(StringName param, Variant value) { }
	}

	public enum HorizontalAlignment
	{
		Left,
		Center
	}

	public partial class TextServer : RefCounted
	{
		internal TextServer() { }

		[Flags]
		public enum JustificationFlag : long
		{
			Kashida = 1,
			WordBound = 2
		}

		public enum Direction : long
		{
			Auto
		}

		public enum Orientation : long
		{
			Horizontal
		}
	}
}
