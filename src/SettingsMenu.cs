/*
 * A settings screen that loads audio volumes and the fullscreen flag from a config file in user
 * storage, shows them on its sliders and checkbox, and saves every change immediately. _Ready
 * loads the config before reading values into the controls. Because the handlers are connected
 * before those values are set, any value that differs from a control's current one fires its
 * handler, which applies it and saves again.
 */
using Godot;

public partial class SettingsMenu : Control
{
    private const string CONFIG_PATH = "user://settings.cfg";
    private ConfigFile config;
    
    public override void _Ready()
    {
        config = new ConfigFile();
        LoadSettings();

        // Connect UI signals
        var masterSlider = GetNode<HSlider>("VBoxContainer/MasterVolume/HSlider");
        var musicSlider = GetNode<HSlider>("VBoxContainer/MusicVolume/HSlider");
        var sfxSlider = GetNode<HSlider>("VBoxContainer/SFXVolume/HSlider");
        var fullscreenCheck = GetNode<CheckBox>("VBoxContainer/Fullscreen");
        var backButton = GetNode<Button>("VBoxContainer/BackButton");
        
        masterSlider.ValueChanged += (value) => OnVolumeChanged("master", value);
        musicSlider.ValueChanged += (value) => OnVolumeChanged("music", value);
        sfxSlider.ValueChanged += (value) => OnVolumeChanged("sfx", value);
        fullscreenCheck.Toggled += OnFullscreenToggled;
        backButton.Pressed += OnBackPressed;

        // Initialize UI with loaded values
        masterSlider.Value = (float)config.GetValue("audio", "master_volume", 1.0f);
        musicSlider.Value = (float)config.GetValue("audio", "music_volume", 1.0f);
        sfxSlider.Value = (float)config.GetValue("audio", "sfx_volume", 1.0f);
        fullscreenCheck.ButtonPressed = (bool)config.GetValue("display", "fullscreen", false);
    }
    
    private void LoadSettings()
    {
        // Any load failure, including a missing file on first run, stores all four defaults and
        // saves them, so later reads find every key.
        if (config.Load(CONFIG_PATH) != Error.Ok)
        {
            // Defaults
            config.SetValue("audio", "master_volume", 1.0f);
            config.SetValue("audio", "music_volume", 1.0f);
            config.SetValue("audio", "sfx_volume", 1.0f);
            config.SetValue("display", "fullscreen", false);
            config.Save(CONFIG_PATH);
        }
    }
    
    private void SaveSettings()
    {
        config.Save(CONFIG_PATH);
    }
    
    /// <summary>
    /// The bus name doubles as the key prefix, so "sfx" is stored as "sfx_volume"; "master" is
    /// Godot's "Master" bus. An unknown bus is still saved but not applied.
    /// </summary>
    private void OnVolumeChanged(string bus, double value)
    {
        var busIndex = AudioServer.GetBusIndex(bus == "master" ? "Master" : bus);
        // GetBusIndex returns -1 when no bus has that name. LinearToDb maps a slider value of 1.0
        // to 0 dB and 0.5 to about -6 dB.
        if (busIndex >= 0)
            AudioServer.SetBusVolumeDb(busIndex, Mathf.LinearToDb((float)value));
        
        config.SetValue("audio", $"{bus}_volume", (float)value);
        // This saves on every value change, so dragging a slider writes the file many times.
        SaveSettings();
    }
    
    private void OnFullscreenToggled(bool buttonPressed)
    {
        if (buttonPressed)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        }
        else
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        }
        
        config.SetValue("display", "fullscreen", buttonPressed);
        SaveSettings();
    }
    
    private void OnBackPressed()
    {
        // Nothing is saved here, because each change was already written when it happened.
        GetNode<GameFlow>("/root/GameFlow").GoToStartMenu();
    }
}
