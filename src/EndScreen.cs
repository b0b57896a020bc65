/*
 * Shows the end-of-game buttons and passes each press to the GameFlow node at the scene root,
 * which either restarts the game or returns to the start menu.
 */
using Godot;

public partial class EndScreen : CanvasLayer
{
	private GameFlow _gameFlow;

	public override void _Ready()
	{
		_gameFlow = GetNode<GameFlow>("/root/GameFlow");

		var PlayAgain = GetNode<Button>("Root/Center/VBox/PlayAgain");
		var BackToMenu = GetNode<Button>("Root/Center/VBox/BackToMenu");

		PlayAgain.Pressed += () => _gameFlow.RestartGame();
		BackToMenu.Pressed += () => _gameFlow.GoToStartMenu();

		// Giving Play Again focus lets keyboard or gamepad players restart immediately.
		PlayAgain.GrabFocus();
	}
}
