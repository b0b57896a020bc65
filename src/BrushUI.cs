/*
 * Hosts the brush size and brush shape controls and reports changes through the BrushSizeChanged
 * and BrushFormatChanged signals. Size changes from the slider, the preset buttons and the
 * InputManager size up/down events all write the slider's Value, so its ValueChanged handler
 * updates the label and emits the signal. _Ready fills the shape selector before InitializeFrom,
 * which looks options up by id.
 */
using Godot;
using System;

/// <summary>
/// 画刷 UI，支持尺寸设置和笔刷类型设置。
/// </summary>
public partial class BrushUI : PanelContainer
{
    [Export(PropertyHint.Range, "1,256,1")] public int InitialBrushSize { get; set; } = 8;

    [Export] public BrushFormat InitialFormat { get; set; } = BrushFormat.CIRCLE;
    
    [Signal]
    public delegate void BrushSizeChangedEventHandler(int size);
    
    [Signal]
    public delegate void BrushFormatChangedEventHandler(BrushFormat format);

    private InputManager _input;
    private HSlider _brushSizeSlider;
    private Label _brushSizeValue;
    private OptionButton _brushFormatSelector;
    private Button _preset2, _preset4, _preset8, _preset16, _preset32;
    private Button _closeButton;
    
    private int _currentSize;
    private BrushFormat _currentFormat;

    public override void _Ready()
    {
        // 获取节点引用（BrushUI / VBox / Slider / BrushSizeSlider 等）
        _brushSizeSlider = GetNode<HSlider>("VBox/Slider/BrushSizeSlider");
        _brushSizeValue = GetNode<Label>("VBox/Slider/BrushSizeValue");
        _brushFormatSelector = GetNode<OptionButton>("VBox/FormatSelectorContainer/BrushFormatSelector");
        _closeButton = GetNode<Button>("VBox/Title&CloseButton/CloseButton");

        _preset2 = GetNode<Button>("VBox/Presets/Preset2");
        _preset4 = GetNode<Button>("VBox/Presets/Preset4");
        _preset8 = GetNode<Button>("VBox/Presets/Preset8");
        _preset16 = GetNode<Button>("VBox/Presets/Preset16");
        _preset32 = GetNode<Button>("VBox/Presets/Preset32");
        
        _brushFormatSelector.Clear();
        // Each item's id is the enum value, so lookups by id and GetSelectedId work whatever order
        // the items are in.
        _brushFormatSelector.AddItem(Tr("CIRCLE"), (int)BrushFormat.CIRCLE);
        _brushFormatSelector.AddItem(Tr("SQUARE"), (int)BrushFormat.SQUARE);

        // 连接信号
        _brushSizeSlider.ValueChanged += (v) => OnBrushSizeChanged((int)v);
        _brushFormatSelector.ItemSelected += (_) => OnBrushFormatSelected();
        _preset2.Pressed += () => SetSizePreset(2);
        _preset4.Pressed += () => SetSizePreset(4);
        _preset8.Pressed += () => SetSizePreset(8);
        _preset16.Pressed += () => SetSizePreset(16);
        _preset32.Pressed += () => SetSizePreset(32);
        // Hide only makes the panel invisible. The node stays in the tree and keeps its state.
        _closeButton.Pressed += Hide;
        
        _input  = InputManager.Instance;

        // Without an InputManager instance, the keyboard size shortcuts are simply not connected.
        if (_input is not null)
        {
            _input.OnToolSizeUp += HandleToolSizeUp;
            _input.OnToolSizeDown += HandleToolSizeDown;
        }

        InitializeFrom(InitialBrushSize, InitialFormat, true);
    }

    public override void _ExitTree()
    {
        // Unsubscribing keeps the long-lived InputManager from calling handlers on a node that has
        // left the tree.
        if (_input is not null)
        {
            _input.OnToolSizeUp -= HandleToolSizeUp;
            _input.OnToolSizeDown -= HandleToolSizeDown;
        }
    }
    
    private void HandleToolSizeUp()
    {
        var proposed = (int)_brushSizeSlider.Value + 1;
        // Clamped to the slider's own MaxValue, not the exported 1–256 hint. With the maximum at
        // 256, 8 becomes 9, but 256 stays 256.
        _brushSizeSlider.Value = Mathf.Min(proposed, (int)_brushSizeSlider.MaxValue);
    }

    private void HandleToolSizeDown()
    {
        var proposed = (int)_brushSizeSlider.Value - 1;
        _brushSizeSlider.Value = Mathf.Max(proposed, (int)_brushSizeSlider.MinValue);
    }

    /// <summary>
    /// 初始化 UI 显示值（同步控件状态）
    /// </summary>
    public void InitializeFrom(int size, BrushFormat format, bool emitSignals)
    {
        _currentSize = size;
        _currentFormat = format;

        // If size differs from the slider's value, this assignment runs OnBrushSizeChanged, which
        // emits BrushSizeChanged even when emitSignals is false.
        _brushSizeSlider.Value = size;
        _brushSizeValue.Text = $"{size} px";

        // 通过 popup 由 id 查找选项索引
        int optionIndex = _brushFormatSelector.GetPopup().GetItemIndex((int)format);
        // GetItemIndex returns -1 for an unknown id. The current selection is then left unchanged.
        if (optionIndex >= 0)
            _brushFormatSelector.Select(optionIndex);

        if (emitSignals)
        {
            EmitSignal(SignalName.BrushSizeChanged, size);
            // The enum is passed to the signal as a 64-bit integer Variant.
            EmitSignal(SignalName.BrushFormatChanged, (long)(int)format);
        }
    }

    private void OnBrushSizeChanged(int value)
    {
        _currentSize = value;
        _brushSizeValue.Text = $"{value} px";
        EmitSignal(SignalName.BrushSizeChanged, value);
    }

    private void OnBrushFormatSelected()
    {
        int id = _brushFormatSelector.GetSelectedId();
        // The selected id maps directly back to the enum because ids were assigned from enum
        // values.
        _currentFormat = (BrushFormat)id;
        EmitSignal(SignalName.BrushFormatChanged, (long)(int)_currentFormat);
    }

    private void SetSizePreset(int size)
    {
        // A preset goes through the slider, so it is clamped to the slider's range and follows the
        // same ValueChanged path.
        _brushSizeSlider.Value = size;
    }

    private static int FormatToIndex(BrushFormat fmt) => fmt == BrushFormat.CIRCLE ? 1 : 0;
    private static BrushFormat IndexToFormat(int idx) => idx == 1 ? BrushFormat.CIRCLE : BrushFormat.SQUARE;
}
