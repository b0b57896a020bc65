// Stand-in for the Godot 4 text resource format (.tres) reader and writer, in the subset the team
// contract lists, and for its Variant literals, which ConfigFile shares. Property names are the C#
// member names; a script is the C# type named like the script file's stem.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Godot
{
	internal static class TextResource
	{
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		private static readonly Assembly GodotAssembly = typeof(GodotObject).Assembly;
		private static readonly Dictionary<string, Type> ScriptTypes = new();
		private static readonly Dictionary<Type, string> ScriptPaths = new();

		internal sealed class Section
		{
			public string Tag;
			public readonly Dictionary<string, object> Attributes = new();
			public readonly List<(string Key, object Value)> Properties = new();
		}

		internal readonly record struct ResourceRef(bool External, string Id);

		private sealed record ScriptRef(string Path);

		// --- reading ---

		internal static Resource Read(string path, string text)
		{
			var external = new Dictionary<string, object>();
			var subResources = new Dictionary<string, Resource>();
			Section header = null;
			Resource main = null;

			object Resolve(object value) => value switch
			{
				ResourceRef r when r.External => external[r.Id],
				ResourceRef r => subResources[r.Id],
				List<object> list => list.Select(Resolve).ToList(),
				List<KeyValuePair<object, object>> pairs => pairs.Select(p => new KeyValuePair<object, object>(Resolve(p.Key), Resolve(p.Value))).ToList(),
				_ => value
			};

			Resource Build(Section section, string type, string scriptClass)
			{
				var script = section.Properties.FirstOrDefault(p => p.Key == "script").Value;
				Type resourceType = script is ResourceRef r && external[r.Id] is ScriptRef s
					? ScriptType(Path.GetFileNameWithoutExtension(s.Path))
					: scriptClass != null ? ScriptType(scriptClass)
					: GodotAssembly.GetType("Godot." + type) ?? typeof(Resource);
				var resource = (Resource)Activator.CreateInstance(resourceType);
				foreach (var (key, value) in section.Properties)
					if (key != "script")
						SetMember(resource, key, Resolve(value), path);
				return resource;
			}

			foreach (var section in new Parser(text).Sections())
			{
				string Attribute(string name) => section.Attributes.TryGetValue(name, out var value) ? Convert.ToString(value, Inv) : null;
				switch (section.Tag)
				{
					case "gd_resource":
						header = section;
						break;
					case "ext_resource":
						external[Attribute("id")] = Attribute("type") == "Script"
							? new ScriptRef(Attribute("path"))
							: ResourceLoader.Load(Attribute("path"));
						break;
					case "sub_resource":
						var sub = Build(section, Attribute("type"), null);
						sub.ResourcePath = path + "::" + Attribute("id");
						subResources[Attribute("id")] = sub;
						break;
					case "resource":
						main = Build(section, header?.Attributes.GetValueOrDefault("type") as string,
							header?.Attributes.GetValueOrDefault("script_class") as string);
						break;
				}
			}
			return main;
		}

		private static Type ScriptType(string name)
		{
			lock (ScriptTypes)
			{
				if (!ScriptTypes.TryGetValue(name, out var type))
				{
					type = AppDomain.CurrentDomain.GetAssemblies()
						.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
						.FirstOrDefault(t => t.Name == name && !t.IsNested && typeof(Resource).IsAssignableFrom(t))
						?? throw new TypeLoadException($"No Resource class named '{name}' is loaded.");
					ScriptTypes[name] = type;
				}
				return type;
			}
		}

		private static void SetMember(object target, string name, object value, string path)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var type = target.GetType();
			if ((type.GetProperty(name, flags) ?? type.GetProperty(PascalCase(name), flags)) is PropertyInfo property)
				property.SetValue(target, VariantConvert.To(value, property.PropertyType));
			else if ((type.GetField(name, flags) ?? type.GetField(PascalCase(name), flags)) is FieldInfo field)
				field.SetValue(target, VariantConvert.To(value, field.FieldType));
			else
				GD.PushWarning($"{path}: {type.Name} has no property '{name}'.");
		}

		internal static string PascalCase(string name) =>
			string.Concat(name.Split('_').Select(part => part.Length == 0 ? "" : char.ToUpperInvariant(part[0]) + part.Substring(1)));

		// Sections of "[tag attr=value ...]" headers followed by "key = value" lines; values may span lines.
		internal sealed class Parser
		{
			private readonly string _s;
			private int _i;

			public Parser(string text) { _s = text; }

			public List<Section> Sections()
			{
				var sections = new List<Section>();
				Section current = null;
				while (true)
				{
					SkipWhitespace();
					while (_i < _s.Length && (_s[_i] == ';' || _s[_i] == '#'))
					{
						while (_i < _s.Length && _s[_i] != '\n')
							_i++;
						SkipWhitespace();
					}
					if (_i >= _s.Length)
						return sections;
					if (_s[_i] == '[')
					{
						sections.Add(current = Header());
						continue;
					}
					if (current == null)
						sections.Add(current = new Section { Tag = "" });
					int equals = _s.IndexOf('=', _i);
					if (equals < 0 || _s.IndexOf('\n', _i, equals - _i) >= 0)
						throw Error("expected key = value");
					string key = _s.Substring(_i, equals - _i).Trim();
					_i = equals + 1;
					current.Properties.Add((key, Value()));
				}
			}

			private Section Header()
			{
				_i++;
				int start = _i;
				while (_i < _s.Length && !char.IsWhiteSpace(_s[_i]) && _s[_i] != ']')
					_i++;
				var section = new Section { Tag = _s.Substring(start, _i - start) };
				while (true)
				{
					SkipWhitespace();
					if (Consume(']'))
						return section;
					string name = Identifier();
					Expect('=');
					section.Attributes[name] = Value();
				}
			}

			private object Value()
			{
				SkipWhitespace();
				if (_i >= _s.Length)
					throw Error("value expected");
				char c = _s[_i];
				if (c == '"')
					return QuotedString();
				if (c == '&' && Peek(1) == '"')
				{
					_i++;
					return new StringName(QuotedString());
				}
				if (c == '[')
				{
					_i++;
					var list = new List<object>();
					while (!Consume(']'))
					{
						list.Add(Value());
						SkipWhitespace();
						Consume(',');
					}
					return list;
				}
				if (c == '{')
				{
					_i++;
					var pairs = new List<KeyValuePair<object, object>>();
					while (!Consume('}'))
					{
						var key = Value();
						Expect(':');
						pairs.Add(new KeyValuePair<object, object>(key, Value()));
						SkipWhitespace();
						Consume(',');
					}
					return pairs;
				}
				if (c == '-' || c == '+' || c == '.' || char.IsDigit(c))
					return Number();
				string name = Identifier();
				switch (name)
				{
					case "true": return true;
					case "false": return false;
					case "null": return null;
					case "inf": return double.PositiveInfinity;
					case "nan": return double.NaN;
				}
				SkipWhitespace();
				if ((name == "Array" || name == "Dictionary") && Peek(0) == '[')
				{
					// The element types are only a hint: values take the member's type.
					for (int depth = 0; depth > 0 || _s[_i] == '['; _i++)
						depth += _s[_i] == '[' ? 1 : _s[_i] == ']' ? -1 : 0;
				}
				Expect('(');
				var args = new List<object>();
				while (!Consume(')'))
				{
					args.Add(Value());
					SkipWhitespace();
					Consume(',');
				}
				return Construct(name, args);
			}

			private object Construct(string name, List<object> args)
			{
				float F(int i) => Convert.ToSingle(args[i], Inv);
				int I(int i) => Convert.ToInt32(args[i], Inv);
				// Only these constructors are read. Others that Godot's format has, such as
				// Vector3 or the Packed arrays, raise a FormatException.
				return name switch
				{
					"Color" => new Color(F(0), F(1), F(2), args.Count > 3 ? F(3) : 1f),
					"Vector2" => new Vector2(F(0), F(1)),
					"Vector2i" => new Vector2I(I(0), I(1)),
					"Rect2" => new Rect2(F(0), F(1), F(2), F(3)),
					"Rect2i" => new Rect2I(I(0), I(1), I(2), I(3)),
					"ExtResource" => new ResourceRef(true, Convert.ToString(args[0], Inv)),
					"SubResource" => new ResourceRef(false, Convert.ToString(args[0], Inv)),
					"NodePath" => new NodePath((string)args[0]),
					"StringName" => new StringName((string)args[0]),
					"Array" or "Dictionary" => args[0],
					_ => throw Error($"unsupported value type '{name}'")
				};
			}

			private object Number()
			{
				int start = _i;
				if (_s[_i] == '-' || _s[_i] == '+')
					_i++;
				if (_i < _s.Length && _s[_i] == 'i')
				{
					Identifier();
					return _s[start] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
				}
				while (_i < _s.Length && (char.IsDigit(_s[_i]) || "+-.eE".Contains(_s[_i])))
					_i++;
				string text = _s.Substring(start, _i - start);
				return text.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0
					? double.Parse(text, NumberStyles.Float, Inv)
					: long.Parse(text, NumberStyles.Integer, Inv);
			}

			private string QuotedString()
			{
				_i++;
				var text = new StringBuilder();
				while (_s[_i] != '"')
				{
					char c = _s[_i++];
					if (c == '\\')
					{
						c = _s[_i++];
						switch (c)
						{
							case 'n': text.Append('\n'); break;
							case 't': text.Append('\t'); break;
							case 'r': text.Append('\r'); break;
							case 'u': text.Append((char)int.Parse(_s.Substring(_i, 4), NumberStyles.HexNumber)); _i += 4; break;
							default: text.Append(c); break;
						}
					}
					else
						text.Append(c);
				}
				_i++;
				return text.ToString();
			}

			private string Identifier()
			{
				int start = _i;
				while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_' || _s[_i] == '/'))
					_i++;
				if (_i == start)
					throw Error("identifier expected");
				return _s.Substring(start, _i - start);
			}

			private char Peek(int offset) => _i + offset < _s.Length ? _s[_i + offset] : '\0';

			private bool Consume(char c)
			{
				SkipWhitespace();
				if (Peek(0) != c)
					return false;
				_i++;
				return true;
			}

			private void Expect(char c)
			{
				if (!Consume(c))
					throw Error($"'{c}' expected");
			}

			private void SkipWhitespace()
			{
				while (_i < _s.Length && char.IsWhiteSpace(_s[_i]))
					_i++;
			}

			private FormatException Error(string message)
			{
				int line = 1 + _s.Take(Math.Min(_i, _s.Length)).Count(ch => ch == '\n');
				return new FormatException($"line {line}: {message}");
			}
		}

		// --- writing ---

		internal static string Write(Resource resource, string path)
		{
			var externalLines = new List<string>();
			var externalIds = new Dictionary<string, string>();
			var subSections = new List<string>();
			var subIds = new Dictionary<Resource, string>(ReferenceEqualityComparer.Instance);

			string ExternalId(string type, string resPath)
			{
				if (!externalIds.TryGetValue(resPath, out var id))
				{
					id = $"{externalIds.Count + 1}_{Path.GetFileNameWithoutExtension(resPath).ToLowerInvariant()}";
					externalIds[resPath] = id;
					externalLines.Add($"[ext_resource type=\"{type}\" path=\"{resPath}\" id=\"{id}\"]");
				}
				return id;
			}

			string Reference(Resource r)
			{
				string type = GodotTypeName(r.GetType());
				if (!string.IsNullOrEmpty(r.ResourcePath) && !r.ResourcePath.Contains("::") && r.ResourcePath != path)
					return $"ExtResource(\"{ExternalId(r is CompressedTexture2D ? "Texture2D" : type, r.ResourcePath)}\")";
				if (!subIds.TryGetValue(r, out var id))
				{
					string body = Body(r);
					id = $"{type}_{subIds.Count + 1}";
					subIds[r] = id;
					subSections.Add($"[sub_resource type=\"{type}\" id=\"{id}\"]\n{body}");
				}
				return $"SubResource(\"{id}\")";
			}

			string Body(Resource r)
			{
				var text = new StringBuilder();
				var type = r.GetType();
				if (type.Assembly != GodotAssembly)
					text.Append($"script = ExtResource(\"{ExternalId("Script", ScriptPath(type))}\")\n");
				// Every exported member is written, default values included. Godot leaves out
				// properties that are still at their defaults.
				foreach (var member in ExportedMembers(type))
				{
					object value = member is PropertyInfo p ? p.GetValue(r) : ((FieldInfo)member).GetValue(r);
					text.Append(member.Name).Append(" = ").Append(WriteValue(value, Reference)).Append('\n');
				}
				return text.ToString();
			}

			string mainBody = Body(resource);
			var mainType = resource.GetType();
			// No uid attributes are written, while Godot 4 adds uid= to the header and to
			// ext_resource lines.
			var output = new StringBuilder($"[gd_resource type=\"{GodotTypeName(mainType)}\"");
			if (mainType.IsDefined(typeof(GlobalClassAttribute)))
				output.Append($" script_class=\"{mainType.Name}\"");
			int steps = externalLines.Count + subSections.Count + 1;
			if (steps > 1)
				output.Append($" load_steps={steps}");
			output.Append(" format=3]\n\n");
			if (externalLines.Count > 0)
				output.Append(string.Join("\n", externalLines)).Append("\n\n");
			foreach (var sub in subSections)
				output.Append(sub).Append('\n');
			output.Append("[resource]\n").Append(mainBody);
			return output.ToString();
		}

		private static IEnumerable<MemberInfo> ExportedMembers(Type type)
		{
			var chain = new List<Type>();
			for (var t = type; t != null && t != typeof(object); t = t.BaseType)
				chain.Insert(0, t);
			const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			return chain.SelectMany(t => t.GetMembers(flags)
				.Where(m => m is FieldInfo or PropertyInfo && m.IsDefined(typeof(ExportAttribute)))
				.OrderBy(m => m.MetadataToken));
		}

		private static string GodotTypeName(Type type)
		{
			while (type.Assembly != GodotAssembly)
				type = type.BaseType;
			return type.Name;
		}

		// The [ScriptPath] if any, else the class's .cs file under res://.
		private static string ScriptPath(Type type)
		{
			lock (ScriptPaths)
			{
				if (!ScriptPaths.TryGetValue(type, out var resPath))
				{
					resPath = type.GetCustomAttribute<Bridge.ScriptPathAttribute>()?.Path;
					if (resPath == null)
					{
						string root = ProjectSettings.ResourceRoot;
						string file = Directory.EnumerateFiles(root, type.Name + ".cs", SearchOption.AllDirectories).FirstOrDefault();
						resPath = file != null ? "res://" + Path.GetRelativePath(root, file).Replace('\\', '/') : $"res://{type.Name}.cs";
					}
					ScriptPaths[type] = resPath;
				}
				return resPath;
			}
		}

		internal static string WriteValue(object value, Func<Resource, string> reference)
		{
			switch (value)
			{
				case null: return "null";
				case Variant v: return WriteValue(v.Obj, reference);
				case bool b: return b ? "true" : "false";
				case string s: return Quote(s);
				case StringName s: return "&" + Quote(s);
				case NodePath p: return $"NodePath({Quote(p)})";
				case Enum e: return Convert.ToInt64(e, Inv).ToString(Inv);
				case float f: return Real(f.ToString("R", Inv));
				case double d: return Real(d.ToString("R", Inv));
				case sbyte or byte or short or ushort or int or uint or long or ulong: return Convert.ToString(value, Inv);
				case Color c: return $"Color({Real(c.R)}, {Real(c.G)}, {Real(c.B)}, {Real(c.A)})";
				case Vector2 v: return $"Vector2({Real(v.X)}, {Real(v.Y)})";
				case Vector2I v: return FormattableString.Invariant($"Vector2i({v.X}, {v.Y})");
				case Rect2 r: return $"Rect2({Real(r.Position.X)}, {Real(r.Position.Y)}, {Real(r.Size.X)}, {Real(r.Size.Y)})";
				case Rect2I r: return FormattableString.Invariant($"Rect2i({r.Position.X}, {r.Position.Y}, {r.Size.X}, {r.Size.Y})");
				case Resource r: return reference(r);
				case IEnumerable<KeyValuePair<object, object>> pairs:
					return "{" + string.Join(", ", pairs.Select(p => WriteValue(p.Key, reference) + ": " + WriteValue(p.Value, reference))) + "}";
			}
			var type = value.GetType();
			var generic = type.IsGenericType ? type.GetGenericTypeDefinition() : null;
			var args = type.IsGenericType ? type.GetGenericArguments() : null;
			if (generic == typeof(Collections.Dictionary<,>))
			{
				var items = ((IEnumerable)value).Cast<object>().Select(kv =>
					WriteValue(kv.GetType().GetProperty("Key").GetValue(kv), reference) + ": "
					+ WriteValue(kv.GetType().GetProperty("Value").GetValue(kv), reference));
				string body = "{" + string.Join(", ", items) + "}";
				return args[0] == typeof(Variant) && args[1] == typeof(Variant)
					? body : $"Dictionary[{ElementTypeName(args[0])}, {ElementTypeName(args[1])}]({body})";
			}
			if (value is IEnumerable list)
			{
				string body = "[" + string.Join(", ", list.Cast<object>().Select(item => WriteValue(item, reference))) + "]";
				return generic == typeof(Collections.Array<>) && args[0] != typeof(Variant)
					? $"Array[{ElementTypeName(args[0])}]({body})" : body;
			}
			throw new NotSupportedException($"The text resource writer has no literal for {type.Name}.");
		}

		private static string ElementTypeName(Type type)
		{
			if (type == typeof(bool)) return "bool";
			if (type.IsEnum || (type.IsPrimitive && type != typeof(float) && type != typeof(double))) return "int";
			if (type == typeof(float) || type == typeof(double)) return "float";
			if (type == typeof(string)) return "String";
			if (type == typeof(Vector2I)) return "Vector2i";
			if (type == typeof(Rect2I)) return "Rect2i";
			// A script class element type is written as Object here. Godot types such an array
			// with ExtResource(...) naming the script.
			if (typeof(GodotObject).IsAssignableFrom(type)) return type.Assembly == GodotAssembly ? type.Name : "Object";
			return type.Name;
		}

		private static string Real(float f) => Real(f.ToString("R", Inv));

		private static string Real(string text)
		{
			if (text == "NaN") return "nan";
			if (text.EndsWith("Infinity")) return text.StartsWith('-') ? "-inf" : "inf";
			if (text.IndexOfAny(new[] { '.', 'E' }) < 0) text += ".0";
			return text.Replace('E', 'e');
		}

		private static string Quote(string s) =>
			"\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t").Replace("\r", "\\r") + "\"";
	}
}
