// Stand-in for the Godot 4 C# API's script attributes (Export, ExportGroup, Signal, GlobalClass,
// Godot.Bridge.ScriptPath) and the PropertyHint enum. The text resource writer saves [Export] members.
using System;

namespace Godot
{
	public enum PropertyHint
	{
		None = 0,
		Range = 1,
		Enum = 2,
		Flags = 6,
		File = 13,
		Dir = 14,
		ResourceType = 17,
		MultilineText = 18,
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "")
		{
			Hint = hint;
			HintString = hintString;
		}

		public PropertyHint Hint { get; }
		public string HintString { get; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
	public sealed class ExportGroupAttribute : Attribute
	{
		public ExportGroupAttribute(string name, string prefix = "")
		{
			Name = name;
			Prefix = prefix;
		}

		public string Name { get; }
		public string Prefix { get; }
	}

	[AttributeUsage(AttributeTargets.Delegate)]
	public sealed class SignalAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class GlobalClassAttribute : Attribute { }
}

namespace Godot.Bridge
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ScriptPathAttribute : Attribute
	{
		public ScriptPathAttribute(string path) { Path = path; }

		public string Path { get; }
	}
}
