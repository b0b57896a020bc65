// InputManager and Haptics as the game uses them: the game started as the host starts it, driven
// by input actions and the pointer.
using System;
using Godot;
using MagicPixel.Host;
using MagicPixelEngine;
using Xunit;

namespace MagicPixel.Tests;

/// <summary>
/// Shares the Game collection so that these tests never run at the same time as GameJobsTests on
/// the shared static game.
/// </summary>
[Collection("Game")]
public sealed class InputTests : GameTest
{
	[Fact]
	public void PressingJumpRaisesOnJumpOnce()
	{
		int jumps = 0;
		InputManager.Instance.OnJump += () => jumps++;

		Do("press jump", "frames 3");
		Assert.True(InputManager.Instance.IsJumpHeld);
		Do("release jump", "frames 1");

		// OnJump fires once per press, even with the action held for three frames.
		Assert.Equal(1, jumps);
	}

	[Fact]
	public void PointerOverACellAimsAtThatCellAfterAZoom()
	{
		var camera = Main.GetNode<Camera2D>("CameraManager/Camera2D");
		Do("press zoom_in", "frames 1", "release zoom_in");
		Assert.Equal(new Vector2(4, 4), camera.Zoom);

		// The centre of cell (100, 50), placed on screen from the camera's centre and zoom.
		var cell = new Vector2(100.5f, 50.5f);
		// Inverts the camera's mapping: with the camera at (160, 90), cell (100.5, 50.5) lands at
		// (-59.5 * 4 + 640, -39.5 * 4 + 360) = (402, 202).
		Vector2 screen = (cell - camera.Position) * camera.Zoom + new Vector2(1280, 720) / 2;
		Do(FormattableString.Invariant($"pointer {screen.X} {screen.Y}"), "frames 1");

		Assert.Equal(cell, InputManager.Instance.AimPosition);
		Assert.Equal(cell, Brush.GlobalPosition);
	}

	[Fact]
	public void ErasingWithTheBrushHeldEmptiesTheCellsAndRumblesUntilReleased()
	{
		Vector2 screen = Player.Tree.Root.CanvasTransform * new Vector2(100.5f, 100.5f);
		Do(FormattableString.Invariant($"pointer {screen.X} {screen.Y}"));
		Brush.SetMaterial(MaterialType.ROCK);
		Do("press use_card_1", "frames 1", "release use_card_1", "frames 1");
		Assert.Equal(MaterialType.ROCK, Sim.Buffer.At(100, 100).GetMaterial());
		// Painting rock does not rumble.
		Assert.Equal(Vector2.Zero, Input.GetJoyVibrationStrength(0));

		Brush.SetMaterial(MaterialType.EMPTY);
		Do("press use_card_1", "frames 2");
		Assert.Equal(MaterialType.EMPTY, Sim.Buffer.At(100, 100).GetMaterial());
		// Erasing rumbles with a weak motor strength of BrushSize / 12, so a brush of 6 gives 0.5.
		Assert.Equal(new Vector2(1f, Brush.BrushSize / 12f), Input.GetJoyVibrationStrength(0));

		Do("release use_card_1", "frames 1");
		// Releasing the action stops the rumble.
		Assert.Equal(Vector2.Zero, Input.GetJoyVibrationStrength(0));
	}
}
