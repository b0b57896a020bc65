/*
 * Resource holding the level list, with a name-key dictionary built on first lookup.
 */
using Godot;
using System.Collections.Generic;

[GlobalClass]
public partial class LevelDatabase : Resource
{
    [Export] public Godot.Collections.Array<LevelBlueprint> LevelsList { get; set; } = new();

    // Use Dictionary internally for fast data lookup by ID (optimization)
    private Dictionary<string, LevelBlueprint> _index;

    public void BuildIndex()
    {
        _index = new Dictionary<string, LevelBlueprint>();
        foreach (var lvl in LevelsList)
        {
            // Null entries and blank keys are skipped; a duplicate key keeps the later entry.
            if (lvl != null && !string.IsNullOrWhiteSpace(lvl.LevelNameKey))
                _index[lvl.LevelNameKey] = lvl;
        }
    }

    public LevelBlueprint GetLevel(string levelName)
    {
        // Once built, the index ignores LevelsList changes until BuildIndex runs again.
        if (_index == null) BuildIndex();
        if (_index.TryGetValue(levelName, out var blueprint))
            return blueprint;
        
        // Unknown names return null, so callers must check.
        GD.PrintErr($"Level '{levelName}' não encontrado.");
        return null;
    }
}
