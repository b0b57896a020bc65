/*
 * Fills a tile from a BackgroundInfo, using the icon or else the texture. A locked entry disables
 * the button and dims the tile to 60% alpha. The tooltip turns underscores and hyphens into
 * spaces.
 */
using Godot;
using MagicPixel.Godot;
using System;

public partial class BackgroundTile : VBoxContainer
{
	public void Initialize(BackgroundInfo info)
	{
		var btn = GetNode<Button>("Frame/IconButton");
		var iconTex = GetNode<TextureRect>("Frame/IconButton/Icon");

		iconTex.Texture = info.Icon ?? info.Texture;
		btn.Disabled = info.Locked;
		btn.TooltipText = info.Id.Replace('_', ' ').Replace('-', ' ');
		Modulate = info.Locked ? new Color(1, 1, 1, 0.6f) : Colors.White;
	}
}
