/*
 * Sizes this vertical button bar for touch devices and drives the explosion button's cooldown
 * overlay. On ready, the spacing and each child Button's minimum size are scaled, the overlay is
 * found and started, and the Brush events are wired to restart or stop it.
 */
using Godot;
using System;
using Godot.Bridge;
using System.Reflection.Metadata;
using static MagicPixelEngine.MaterialType;
using MagicPixelEngine;

[ScriptPath("res://scripts/ui/UIButtons.cs")]
public partial class UIButtons : VBoxContainer
{
	PieCooldownOverlay _explosionOverlay;

	[Export] public NodePath ExplosionButtonPath { get; set; }

	[Export] public Vector2I BaseButtonMin = new Vector2I(32, 32);
	[Export(PropertyHint.Range, "1,5,0.5")] public float MobileScale = 1.5f;
	[Export] public int BaseSeparation = 4;

	public override void _Ready()
	{
		// With the defaults on touch devices, separation is round(4 × 1.5) = 6 and buttons become
		// 48×48. Elsewhere they stay 32×32 with a separation of 4.
		float scaleFactor = (OS.HasFeature("mobile") || DisplayServer.IsTouchscreenAvailable())
			? MobileScale : 1.0f;
			
		// Set separation on the VBoxContainer
		AddThemeConstantOverride("separation", Mathf.RoundToInt(BaseSeparation * scaleFactor));
			
		foreach (var node in GetChildren())
			if (node is Button b)
			{
				b.CustomMinimumSize = (Vector2)BaseButtonMin * scaleFactor; // garante área de toque
				b.ExpandIcon = true;                               // permite ícones grandes
			}
		
		var explosionButton = GetNodeOrNull<Button>(ExplosionButtonPath);
		if(explosionButton != null)
		{
			_explosionOverlay = explosionButton.GetNodeOrNull("PieCooldownOverlay") as PieCooldownOverlay;
			
			if (_explosionOverlay == null)
			{
				GD.PrintErr("Overlay de cooldown não encontrado como filho do botão de explosão!");
			}
		}

		// Start overlay with an initial timeout.
		_explosionOverlay?.Start(0.5f);
		
		// The Brush is found by a fixed relative path; if it is absent, the overlay only runs its
		// initial 0.5 s timeout.
		var brushController = GetNodeOrNull<Brush>("../../../Brush");
		if(brushController != null)
		{
			brushController.ExplosionUsed += OnExplosionUsed;
			brushController.MaterialChanged += OnMaterialChanged;
		}
	}
	
	public void OnExplosionUsed(float seconds) 
	{
		_explosionOverlay?.Start(seconds);
	}

	public void OnMaterialChanged(MaterialType newMat)
	{
		// Switching to any material other than EXPLOSION stops the countdown, while selecting
		// EXPLOSION leaves it running.
		if (newMat != MaterialType.EXPLOSION)
		{
			_explosionOverlay?.Stop();
		}
	}
}
