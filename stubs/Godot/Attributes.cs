// Stand-in for the Godot 4 C# API's script attributes (Export, ExportGroup, Signal, GlobalClass,
// Godot.Bridge.ScriptPath) and the PropertyHint enum. The text resource writer saves [Export] members.
using System;

namespace Godot
{
	public enum PropertyHint
	{
		None = 0,
		Range = 1,
		File = 13,
		ResourceType = 17,
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class ExportAttribute : Attribute
	{
		public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
	public sealed class ExportGroupAttribute : Attribute
	{
		public ExportGroupAttribute(string name, string prefix = "") { }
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
