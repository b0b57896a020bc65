/*
 * Drives a side button bar that opens one overlay panel at a time and passes player choices to the
 * simulation. _Ready looks up the panels and buttons, hooks each panel's events, and hides every
 * panel at the end. The element, brush and options buttons share one ButtonGroup, so their pressed
 * state and panel visibility move together through ShowOnly. Level and background panels have no
 * button of their own; they are opened from the options panel and closed through ClosePanels,
 * which also releases whichever group button is still pressed.
 */
using Godot;
using MagicPixelEngine;

public partial class UI : CanvasLayer
{
    private Control _elementSelector;
    private Control _brushUI;
    private Control _optionsUI;
    private Control _levelSelector;
    private Control _backgroundSelector;
    private VBoxContainer _bar;
    private Button _btnElement, _btnBrush, _btnOptions;
    private ButtonGroup _group;
    private Button _btnPause;
    private Label _pausedLabel;
    private bool _paused;
    private Texture2D _iconPlay;
    private Texture2D _iconPause;

    public override void _Ready()
    {
_elementSelector = GetNode<Control>("ElementSelector");
_brushUI = GetNode<Control>("BrushUI");
        // The options panel may be absent, so this lookup can yield null; WireClose, ShowOnly and
        // the type checks below all skip a null panel.
        _optionsUI = GetNodeOrNull<Control>("OptionsUI");
_levelSelector = GetNode<Control>("LevelSelector");
_backgroundSelector = GetNode<Control>("BackgroundSelector");
_pausedLabel = GetNode<Label>("PausedLabel");
_bar = GetNode<VBoxContainer>("SafeAreaPadding/ButtonContainer");
_btnElement = _bar.GetNode<Button>("Button");
_btnBrush = _bar.GetNode<Button>("Button2");
        _btnOptions = _bar.GetNode<Button>("Button3");

        _btnPause = _bar.GetNode<Button>("Button4");
        
        _iconPlay = GD.Load<Texture2D>("res://art/textures/ui/play-new.png");
        _iconPause = GD.Load<Texture2D>("res://art/textures/ui/pause-new.png");

        _btnPause.Pressed += TogglePause;

        // AllowUnpress lets a second click on the active button release it, which raises
        // Toggled(false) and hides every panel.
        _group = new ButtonGroup { AllowUnpress = true };
        SetupToggle(_btnElement, () => ShowOnly(_elementSelector));
        SetupToggle(_btnBrush,   () => ShowOnly(_brushUI));
        SetupToggle(_btnOptions, () => ShowOnly(_optionsUI));
        
        WireClose(_elementSelector);
        WireClose(_brushUI);
        WireClose(_optionsUI);
        WireClose(_levelSelector);

        // The background panel gets no WireClose; it closes through its own CloseRequested event
        // instead.
        if (_backgroundSelector is BackgroundSelector bs)
        {
            bs.CloseRequested += ClosePanels;
            bs.BackgroundChosen += OnBackgroundChosen;
        }
        // Connect to OptionsUI
        if (_optionsUI is OptionsUI optionsUI)
        {
            optionsUI.LevelsButtonPressed += OnShowLevelSelector;
            optionsUI.BackgroundsButtonPressed += OnShowBackgroundSelector;
        }
        // Connect to LevelSelector
        if (_levelSelector is LevelSelector levelSelector)
        {
            levelSelector.LevelChosen += OnLevelChosen;
        }

        // Connect to ElementSelector to sync icon
        if (_elementSelector is ElementSelector es)
        {
            es.ElementChosen += OnElementChosen;
            // Sync initial icon with current selection
            SyncElementButtonIcon(es);
        }
        
        // All panels start hidden, whatever visibility the scene gave them.
        ShowOnly(null);      
    }

    void OnBackgroundChosen(Texture2D backgroundTexture)
    {
        SimulationManager.Instance.SetBackgroundFromUI(backgroundTexture);
        ClosePanels();
    }

    void OnShowBackgroundSelector()
    {
        ShowOnly(_backgroundSelector);
    }

    /// <summary>
    /// On any failure an error is pushed and the panels stay open, so the player can pick another
    /// level.
    /// </summary>
    void OnLevelChosen(string levelId)
    {
        // Get the level info directly from the level selector
        if (_levelSelector is not LevelSelector levelSelector)
        {
            GD.PushError("UI: Referência para LevelSelector não encontrada.");
            return;
        }
        
        // Try to get the level info from the level selector
        if (levelSelector.TryGetLevelInfo(levelId, out var levelInfo))
        {
            if (levelInfo.Scene == null)
            {
                GD.PushError($"UI: Nível '{levelInfo.Id}' não possui uma cena para carregar.");
                return;
            }

            SimulationManager.Instance.LoadLevel(levelInfo.Scene, levelInfo.BackgroundTexture, levelInfo.ColorOverrides);
            ClosePanels();
        }
        else
        {
            GD.PushError($"UI: Não foi possível encontrar dados para o nível com ID: {levelId}");
        }
    }

    void OnShowLevelSelector()
    {
        ShowOnly(_levelSelector);
    }

    private void TogglePause()
    {
        _paused = !_paused;
        SimulationManager.Instance.SetPaused(_paused);
        // The icon shows the action the next press performs: paused shows play, running shows
        // pause.
        _btnPause.Icon = _paused ? _iconPlay : _iconPause;
        _pausedLabel.Visible = _paused;
    }
    
    /// <summary>
    /// Toggled(true) shows this button's panel, and Toggled(false) hides all panels; within the
    /// group, pressing another button releases the current one.
    /// </summary>
    private void SetupToggle(Button b, System.Action onPressed)
    {
        b.ToggleMode = true;
        b.ButtonGroup = _group;
        b.Toggled += (bool pressed) =>
        {
            if (pressed) onPressed();
            else         ShowOnly(null);
        };
    }
    void WireClose(Control panel)
    {
        if (panel == null || !GodotObject.IsInstanceValid(panel)) return;
        // With owned set to false, the search does not depend on which node owns the close button.
        if (panel.FindChild("CloseButton", recursive: true, owned: false) is Button cb)
            cb.Pressed += ClosePanels;
    }
    
    /// <summary>
    /// Hiding alone is not enough: the Options button, for example, stays pressed while the level
    /// panel it opened is shown. Releasing the button fires its Toggled(false), which calls
    /// ShowOnly(null) a second time with no further effect.
    /// </summary>
    private void ClosePanels()
    {
        ShowOnly(null);
        var pressed = _group.GetPressedButton();
        if (GodotObject.IsInstanceValid(pressed))
            pressed.ButtonPressed = false;
    }

    /// <summary>
    /// Exactly one panel, or none when which is null, ends up visible; panels that are missing or
    /// freed are skipped.
    /// </summary>
    private void ShowOnly(Control which)
    {
        if (GodotObject.IsInstanceValid(_elementSelector))    _elementSelector.Visible    = (which == _elementSelector);
        if (GodotObject.IsInstanceValid(_brushUI))            _brushUI.Visible            = (which == _brushUI);
        if (GodotObject.IsInstanceValid(_optionsUI))          _optionsUI.Visible          = (which == _optionsUI);
        if (GodotObject.IsInstanceValid(_levelSelector))      _levelSelector.Visible      = (which == _levelSelector);
        if (GodotObject.IsInstanceValid(_backgroundSelector)) _backgroundSelector.Visible = (which == _backgroundSelector);
    }

    /// <summary>
    /// Only the icon changes here; the chosen material is kept by the selector.
    /// </summary>
    private void OnElementChosen(MaterialType material)
    {
        // Update the main element button icon to show current element
        if (_elementSelector is ElementSelector es)
        {
            var icon = es.GetMaterialIcon(material);
            _btnElement.Icon = icon;
            _btnElement.ExpandIcon = true;
        }
    }
    
    /// <summary>
    /// Runs once at startup so the button icon matches the selector's current material before any
    /// choice is made.
    /// </summary>
    private void SyncElementButtonIcon(ElementSelector selector)
    {
        var currentMaterial = selector.GetCurrentMaterial();
        OnElementChosen(currentMaterial);
    }
}
