using Godot;
using MagicPixelEngine;

[GlobalClass]
public partial class MaterialBlueprint : Resource
{
	// ─── IDENTIFICATION ─────────────────────────────────────────────────────
	[ExportGroup("Identification")]
	[Export] public MaterialType MaterialType { get; set; }
	
	/// <summary>
	/// Icon used in material selection UI.
	/// </summary>
	[Export] public Texture2D? Icon { get; set; }
	
	[Export] public bool ShowInSelector { get; set; } = true;

	// ─── CORE PROPERTIES ────────────────────────────────────────────────────
	[ExportGroup("Core Properties")]
	[Export] public Color Color { get; set; }

	/// <summary>
	/// Density determines how materials stack vertically.
	/// </summary>
	[Export] public short Density { get; set; }

	/// <summary>
	/// Defaults to 1, not 0, so a blueprint left unedited still has some health.
	/// </summary>
	[Export] public short Health { get; set; } = 1;

	/// <summary>
	/// Damage dealt by this material.
	/// </summary>
	[Export] public short Damage { get; set; } = 0;

	/// <summary>
	/// Temperature of the material.
	/// </summary>
	[Export] public short Temperature { get; set; } = 0;

	/// <summary>
	/// State parameter for flags.
	/// </summary>
	[Export] public byte StateParam { get; set; }

	[Export] public bool PropagateToChildren { get; set; } = true;

	// ─── LIFETIME (TTL) ─────────────────────────────────────────────────────
	[ExportGroup("Lifetime (TTL)")]
	[Export(PropertyHint.Range, "0,9999,1")] public uint LifetimeMin { get; set; } = 0;
	/// <summary>
	/// Both ends are editor-limited to 0..9999; nothing here keeps LifetimeMin at or below
	/// LifetimeMax.
	/// </summary>
	[Export(PropertyHint.Range, "0,9999,1")] public uint LifetimeMax { get; set; } = 0;

	// ─── BEHAVIOR FLAGS ─────────────────────────────────────────────────────
	[ExportGroup("Behavior Flags")]
	/// <summary>
	/// Behavior flags for the pixel, determining how it interacts with the simulation and other pixels.
	/// </summary>
	[Export] public PixelFlags Flags { get; set; }
	
	// ─── UTILITY ────────────────────────────────────────────────────────────
	public string GetLocalizedName()
	{
		// The key is built from the enum name, so renaming a MaterialType member needs a matching
		// MAT_ entry in the translations.
		return TranslationServer.Translate($"MAT_{MaterialType}");
	}
}
