using Godot;

public partial class ElementTile : Button
{
    private TextureRect _icon;
    private Label _name;

    [Export]
    public string ElementId { get; set; } = "";

    [Export]
    public string DisplayName { get; set; } = "";

    [Export]
    public Texture2D IconTexture { get; set; }

    /// <summary>
    /// Setters called before this only store values, because _name and _icon are still null; the
    /// stored values are shown here.
    /// </summary>
    public override void _Ready()
    {
        _icon = GetNodeOrNull<TextureRect>("VBox/Icon");
        _name = GetNodeOrNull<Label>("VBox/Name");
        SyncVisuals();
    }

    /// <summary>
    /// Only stored. Nothing on the tile displays it.
    /// </summary>
    public void SetElementId(string id) => ElementId = id;

    public void SetDisplayName(string text)
    {
        DisplayName = text;
        SyncVisuals();
    }

    public void SetIcon(Texture2D tex)
    {
        IconTexture = tex;
        SyncVisuals();
    }

    private void SyncVisuals()
    {
        if (_name != null) _name.Text = DisplayName;
        if (_icon != null) _icon.Texture = IconTexture;
    }
}
