using Godot;
using Godot.Collections;

[GlobalClass]
public partial class BackgroundDatabase : Resource
{
    [Export]
    public Array<Texture2D> Backgrounds { get; set; } = [];

    /// <summary>Returns the background at the given index, or null if the index is out of range.</summary>
    public Texture2D GetBackground(int index)
    {
        // Out-of-range indices, including negatives, log an error and return null instead of
        // throwing.
        if (index < 0 || index >= Backgrounds.Count)
        {
            GD.PrintErr($"Background index {index} inválido.");
            return null;
        }
        return Backgrounds[index];
    }
}
