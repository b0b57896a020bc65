using Godot;
using MagicPixelEngine;
using System.Collections.Generic;

/// <summary>
/// Material database that maps material types to their blueprint data.
/// </summary>
[GlobalClass]
public partial class MaterialDatabase : Resource
{
	/// <summary>
	/// Keyed by MaterialType, so each kind has at most one blueprint; kinds without an entry have
	/// no definition here.
	/// </summary>
	[Export] public Godot.Collections.Dictionary<MaterialType, MaterialBlueprint> Materials { get; set; } = new();
}
