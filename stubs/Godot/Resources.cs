// Stand-in for the Godot 4 C# API's resources and files: Resource, ResourceLoader (cached by path;
// .png, audio, shaders, .tres, .tscn through registered builders), ResourceSaver (.tres),
// PackedScene, ProjectSettings (res:// and user:// folders), FileAccess, DirAccess and ConfigFile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Godot
{
	public partial class Resource : RefCounted
	{
		public string ResourcePath { get; set; } = "";
	}

	public static class ProjectSettings
	{
		// Stand-in only: the folders res:// and user:// map to.
		public static string ResourceRoot { get; set; } = Directory.GetCurrentDirectory();
		public static string UserDataDir { get; set; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", "MagicPixel");

		public static string GlobalizePath(string path)
		{
			if (path.StartsWith("res://", StringComparison.Ordinal))
				return Path.Combine(ResourceRoot, path.Substring("res://".Length));
			if (path.StartsWith("user://", StringComparison.Ordinal))
			{
				// The engine keeps user:// in existence.
				Directory.CreateDirectory(UserDataDir);
				return Path.Combine(UserDataDir, path.Substring("user://".Length));
			}
			return path;
		}
	}

	public static class ResourceLoader
	{
		public enum CacheMode { Ignore = 0, Reuse = 1, IgnoreDeep = 3 }

		// Keyed by the file's full path, so a test's own user:// folder gets its own entries.
		private static readonly Dictionary<string, Resource> Cache = new();

		internal static void ClearCache() => Cache.Clear();

		public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
			(T)(object)Load(path, typeHint, cacheMode);

		public static Resource Load(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse)
		{
			string file = ProjectSettings.GlobalizePath(path);
			if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(file, out var cached))
				return cached;
			var resource = LoadUncached(path, file);
			if (resource == null)
				return null;
			if (cacheMode != CacheMode.Ignore && cacheMode != CacheMode.IgnoreDeep)
				Cache[file] = resource;
			return resource;
		}

		private static Resource LoadUncached(string path, string file)
		{
			string extension = Path.GetExtension(path).ToLowerInvariant();
			if (extension == ".tscn")
			{
				if (PackedScene.HasBuilder(path))
					return new PackedScene { ResourcePath = path };
			}
			else if (File.Exists(file))
			{
				// Audio other than .wav gives an empty AudioStream, and .gdshader gives an empty
				// Shader, without reading the file. Godot loads the imported stream or the shader
				// code.
				Resource resource = extension switch
				{
					".png" => new CompressedTexture2D(Image.LoadFromFile(path)),
					".wav" => AudioStream.FromWav(file),
					".ogg" or ".mp3" => new AudioStream(),
					".gdshader" => new Shader(),
					".tres" => TextResource.Read(path, File.ReadAllText(file)),
					_ => null
				};
				if (resource == null)
					GD.PushError($"No loader found for resource: {path}.");
				else
					resource.ResourcePath = path;
				return resource;
			}
			GD.PushError($"Resource file not found: {path}.");
			return null;
		}
	}

	public static class ResourceSaver
	{
		[Flags]
		public enum SaverFlags { None = 0, ChangePath = 4 }

		public static Error Save(Resource resource, string path = "", SaverFlags flags = SaverFlags.None)
		{
			if (string.IsNullOrEmpty(path))
				path = resource.ResourcePath;
			try
			{
				// This always writes the text format, whatever the extension. Godot picks a saver
				// by the path's extension.
				File.WriteAllText(ProjectSettings.GlobalizePath(path), TextResource.Write(resource, path));
			}
			catch (IOException e)
			{
				GD.PushError($"Cannot save resource to file '{path}': {e.Message}");
				return Error.FileCantOpen;
			}
			if ((flags & SaverFlags.ChangePath) != 0)
				resource.ResourcePath = path;
			return Error.Ok;
		}
	}

	public partial class PackedScene : Resource
	{
		public enum GenEditState { Disabled = 0 }

		private static readonly Dictionary<string, Func<Node>> Builders = new();

		// Stand-in only: loading resPath gives a scene whose Instantiate() calls build.
		public static void RegisterBuilder(string resPath, Func<Node> build) => Builders[resPath] = build;
		public static void ClearBuilders() => Builders.Clear();
		internal static bool HasBuilder(string resPath) => Builders.ContainsKey(resPath);

		// As for a saved scene, the nodes under the root are owned by it.
		public Node Instantiate(GenEditState editState = GenEditState.Disabled)
		{
			if (!Builders.TryGetValue(ResourcePath, out var build))
			{
				GD.PushError($"No scene builder registered for '{ResourcePath}'.");
				return null;
			}
			var root = build();
			void Own(Node node)
			{
				foreach (var child in node.ChildList)
				{
					child.Owner ??= root;
					Own(child);
				}
			}
			Own(root);
			return root;
		}

		public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);
	}

	public partial class FileAccess : RefCounted
	{
		[Flags]
		public enum ModeFlags { Read = 1 }

		private readonly byte[] _content;

		private FileAccess(byte[] content) { _content = content; }

		public static FileAccess Open(string path, ModeFlags flags)
		{
			string file = ProjectSettings.GlobalizePath(path);
			// Only Read is supported, and any other mode throws NotSupportedException. Godot opens
			// the file for writing.
			if (flags != ModeFlags.Read)
				throw new NotSupportedException("The stand-in FileAccess only reads.");
			if (!File.Exists(file))
			{
				GD.PushError($"Can't open file from path '{path}'.");
				return null;
			}
			return new FileAccess(File.ReadAllBytes(file));
		}

		public static string GetFileAsString(string path)
		{
			using var file = Open(path, ModeFlags.Read);
			return file?.GetAsText() ?? "";
		}

		public string GetAsText(bool skipCr = false)
		{
			string text = Encoding.UTF8.GetString(_content);
			return skipCr ? text.Replace("\r", "") : text;
		}
	}

	public partial class DirAccess : RefCounted
	{
		public static Error MakeDirRecursiveAbsolute(string path)
		{
			// A failure throws from Directory.CreateDirectory instead of coming back as an Error,
			// as it would in Godot.
			Directory.CreateDirectory(ProjectSettings.GlobalizePath(path));
			return Error.Ok;
		}
	}

	// Godot's INI-like text: [section] headers and key=value lines with Variant literals.
	public partial class ConfigFile : RefCounted
	{
		private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

		public void SetValue(string section, string key, Variant value)
		{
			if (value.Obj == null)
			{
				if (_sections.TryGetValue(section, out var keys) && keys.Remove(key) && keys.Count == 0)
					_sections.Remove(section);
				return;
			}
			if (!_sections.TryGetValue(section, out var values))
				_sections[section] = values = new Dictionary<string, Variant>();
			values[key] = value;
		}

		public Variant GetValue(string section, string key, Variant @default = default)
		{
			if (_sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value))
				return value;
			if (@default.Obj == null)
				GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
			return @default;
		}

		public Error Load(string path)
		{
			string file = ProjectSettings.GlobalizePath(path);
			if (!File.Exists(file))
				return Error.FileNotFound;
			try
			{
				foreach (var section in new TextResource.Parser(File.ReadAllText(file)).Sections())
					foreach (var (key, value) in section.Properties)
						SetValue(section.Tag, key, new Variant(value));
			}
			catch (FormatException e)
			{
				GD.PushError($"ConfigFile parse error in {path}: {e.Message}");
				return Error.ParseError;
			}
			return Error.Ok;
		}

		public Error Save(string path)
		{
			var text = new StringBuilder();
			foreach (var (section, values) in _sections)
			{
				text.Append(text.Length > 0 ? "\n" : "").Append('[').Append(section).Append("]\n\n");
				foreach (var (key, value) in values)
					text.Append(key).Append('=').Append(TextResource.WriteValue(value.Obj, null)).Append('\n');
			}
			try
			{
				File.WriteAllText(ProjectSettings.GlobalizePath(path), text.ToString());
			}
			catch (IOException)
			{
				return Error.FileCantOpen;
			}
			return Error.Ok;
		}
	}
}
