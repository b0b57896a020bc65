using Godot;

/// <summary>
/// Options panel: its two buttons ask UI to show the level or the background picker. Its
/// CloseButton is wired by UI.
/// </summary>
public partial class OptionsUI : Control
{
    [Signal]
    public delegate void LevelsButtonPressedEventHandler();

    [Signal]
    public delegate void BackgroundsButtonPressedEventHandler();

    public override void _Ready()
    {
        var levelsButton = GetNode<Button>("VBoxContainer/LevelsButton");
        var backgroundsButton = GetNode<Button>("VBoxContainer/BackgroundsButton");

        levelsButton.Pressed += () => EmitSignal(SignalName.LevelsButtonPressed);
        backgroundsButton.Pressed += () => EmitSignal(SignalName.BackgroundsButtonPressed);
    }
}
