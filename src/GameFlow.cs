/*
 * Switches the scene tree between the start menu, gameplay and end screen scenes by file path, and
 * frees the current scene's SimulationManager before each direct switch.
 */
using Godot;

/// <summary>
/// Simple autoload that drives the StartMenu or Main scene.
/// </summary>
public partial class GameFlow : Node
{
    [Export]
    public string StartMenuPath { get; set; } = "res://scenes/StartMenu.tscn";

    [Export]
    public string MainScenePath { get; set; } = "res://scenes/Main.tscn";

    [Export]
    public string EndScreenPath { get; set; } = "res://scenes/EndScreen.tscn";

    public override void _Ready()
    {
        GD.Print("RELEASE build detected. Starting in StartMenu.");
        // Loads MainScenePath through the deferred StartGame call.
        StartGame();
    }

    private void CleanupGameplayScene()
    {
        // Only a direct child named SimulationManager is found; scenes without one yield null and
        // are skipped.
        var simManager = GetTree().CurrentScene.GetNodeOrNull<SimulationManager>("SimulationManager");
        if (simManager != null && GodotObject.IsInstanceValid(simManager))
        {
            GD.Print("Cleaning up SimulationManager.");
            simManager.QueueFree();
        }
    }

    public void GoToStartMenu()
    {
        CleanupGameplayScene();
        GetTree().ChangeSceneToFile(StartMenuPath);
    }

    /// <summary>
    /// CallDeferred runs the scene change at idle time, so it can be called from _Ready while the
    /// tree is still adding nodes.
    /// </summary>
    public void StartGame() => GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, MainScenePath);
    public void ShowEndScreen() {
        CleanupGameplayScene();
        GetTree().ChangeSceneToFile(EndScreenPath);
    }
    public void RestartGame() {
        CleanupGameplayScene();
        GetTree().ChangeSceneToFile(MainScenePath);
    }
    public void QuitGame() => GetTree().Quit();
}
