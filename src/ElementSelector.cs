/*
 * Builds a material picker with two rows of tiles. The main grid has one tile per available
 * material whose blueprint is marked for the selector. The recent row holds up to three recently
 * chosen materials. Both rows share one ButtonGroup, so only one tile is pressed at a time. _Ready
 * must run first: it finds the grids, loads the saved recent list and last material from
 * SettingsStore, builds both rows, then restores the selection. Pressing a tile selects its
 * material, moves it to the front of the recent list, saves settings and emits ElementChosen with
 * the material cast to a byte.
 */
using Godot;
using System.Collections.Generic;
using MagicPixelEngine;

public static class NodeExtensions
{
    public static void FreeChildren(this Node parent)
    {
        // Iterates a copy of the child list. QueueFree only defers deletion to the end of the
        // frame, so freed children still count as children until then.
        foreach (Node child in new List<Node>(parent.GetChildren()))
            child.QueueFree();
    }
}

public partial class ElementSelector : Control
{
    private const int ScrollbarWidth = 32;
    /// <summary>
    /// Holds only main-grid tiles, because recent-row tiles are never added. Selection lookups and
    /// GetCurrentMaterial therefore see only the main grid.
    /// </summary>
    private readonly Dictionary<MaterialType, Button> _materialButtons = new();
    /// <summary>
    /// Shared by both rows, so pressing any tile unpresses every other tile.
    /// </summary>
    private readonly ButtonGroup _buttonGroup = new();
    private readonly PackedScene _tileScene = GD.Load<PackedScene>("res://scenes/ui/ElementTile.tscn");
    private ScrollContainer _scroll;
    private GridContainer _elementGrid;
    private GridContainer _recentGrid;
    /// <summary>
    /// Kept most recent first and trimmed to three entries by RecordRecent.
    /// </summary>
    private readonly List<MaterialType> _recent = new(3);

    [Signal]
    public delegate void ElementChosenEventHandler(MaterialType material);

    public override void _Ready()
    {
        _scroll = GetNode<ScrollContainer>("VBoxContainer/VBox/ScrollContainer");
        _elementGrid = GetNode<GridContainer>("VBoxContainer/VBox/ScrollContainer/MarginContainer/ElementGrid");
        _recentGrid = GetNode<GridContainer>("VBoxContainer/RecentBox/RecentGrid");

        var sb = _scroll.GetVScrollBar();
        // Widens the vertical scrollbar to ScrollbarWidth and keeps its current minimum height.
        sb.CustomMinimumSize = new Vector2(ScrollbarWidth, sb.CustomMinimumSize.Y);

        SettingsStore.LoadIfNeeded();
        // Copies the saved list as is. It is not trimmed here, so a saved list longer than three
        // shows in full until the next pick.
        _recent.Clear();
        foreach (var r in SettingsStore.Current.Recent)
            _recent.Add(r);

        PopulateElementGrid();
        // Must follow PopulateElementGrid, because it re-presses the current material's main-grid
        // button, which needs _materialButtons filled.
        RefreshRecentRow();

        var initial = SettingsStore.Current.LastMaterial;
        // A saved material that has a tile is restored and announced through ElementChosen.
        // Otherwise the first grid tile is pressed without the signal.
        if (_materialButtons.ContainsKey(initial))
            InitializeFrom(initial, true);
        else if (_elementGrid.GetChildCount() > 0)
            (_elementGrid.GetChild(0) as Button)!.ButtonPressed = true;
    }

    /// <summary>
    /// Sets the displayed selection without emitting ElementChosen unless you 
    /// pass emitSignal = true.
    /// </summary>
    public void InitializeFrom(MaterialType material, bool emitSignal = false)
    {
        SelectMaterial(material);
        if (emitSignal)
            EmitSignal(SignalName.ElementChosen, (byte)GetCurrentMaterial());
    }

    private void PopulateElementGrid()
    {
        _elementGrid.FreeChildren();
        _materialButtons.Clear();

        // With no database both the grid and _materialButtons stay empty, so GetCurrentMaterial
        // returns MaterialType.EMPTY.
        if (MagicPixelFactory.Database == null)
        {
            GD.PushError("MaterialDatabase not loaded in MagicPixelFactory.");
            return;
        }

        foreach (MaterialType mat in MagicPixelFactory.AvailableMaterials)
        {
            if (!MagicPixelFactory.Database.Materials.TryGetValue(mat, out var blueprint))
                continue;
            if (!blueprint.ShowInSelector)
                continue;

            var tile = _tileScene.Instantiate<Button>();
            tile.ButtonGroup = _buttonGroup;

            var displayName = blueprint.GetLocalizedName();
            if (tile is ElementTile et)
            {
                et.SetDisplayName(displayName);
                et.SetIcon(blueprint.Icon);
                et.SetElementId(mat.ToString());
            }

            // Name and icon are also set on the child nodes directly; ElementTile setters only
            // store them until the tile enters the tree.
            var nameLabel = tile.GetNodeOrNull<Label>("VBox/Name");
            if (nameLabel != null) nameLabel.Text = displayName;

            var iconTex = tile.GetNodeOrNull<TextureRect>("VBox/Icon");
            if (iconTex != null && blueprint.Icon != null)
                iconTex.Texture = blueprint.Icon;

            var capturedMaterial = mat;
            // RecordRecent rebuilds the recent row inside this handler. Since freeing is deferred,
            // a pressed recent tile survives until the handler ends.
            tile.Pressed += () =>
            {
                SelectMaterial(capturedMaterial);
                RecordRecent(capturedMaterial);
                SettingsStore.LoadIfNeeded();
                SettingsStore.Current.LastMaterial = capturedMaterial;
                SettingsStore.Save();
                EmitSignal(SignalName.ElementChosen, (byte)capturedMaterial);
            };

            _elementGrid.AddChild(tile);
            // If AvailableMaterials lists a material twice, two tiles appear but only the later
            // one is mapped.
            _materialButtons[capturedMaterial] = tile;
        }
    }

    private void RefreshRecentRow()
    {
        if (_recentGrid == null) return;
        _recentGrid.FreeChildren();

        foreach (MaterialType mat in _recent)
        {
            if (MagicPixelFactory.Database == null)
                continue;
            if (!MagicPixelFactory.Database.Materials.TryGetValue(mat, out var blueprint))
                continue;
            if (!blueprint.ShowInSelector)
                continue;

            var tile = _tileScene.Instantiate<Button>();
            tile.ButtonGroup = _buttonGroup;

            var displayName = blueprint.GetLocalizedName();
            if (tile is ElementTile et)
            {
                et.SetDisplayName(displayName);
                et.SetIcon(blueprint.Icon);
                et.SetElementId(mat.ToString());
            }

            var nameLabel = tile.GetNodeOrNull<Label>("VBox/Name");
            if (nameLabel != null) nameLabel.Text = displayName;

            var iconTex = tile.GetNodeOrNull<TextureRect>("VBox/Icon");
            if (iconTex != null && blueprint.Icon != null)
                iconTex.Texture = blueprint.Icon;

            var capturedMaterial = mat;
            tile.Pressed += () =>
            {
                SelectMaterial(capturedMaterial);
                RecordRecent(capturedMaterial);
                SettingsStore.LoadIfNeeded();
                SettingsStore.Current.LastMaterial = capturedMaterial;
                SettingsStore.Save();
                EmitSignal(SignalName.ElementChosen, (byte)capturedMaterial);
            };

            _recentGrid.AddChild(tile);
        }

        // The rebuilt recent tiles join the group unpressed, so the current main-grid tile is
        // pressed again to keep a visible selection.
        var current = GetCurrentMaterial();
        if (_materialButtons.TryGetValue(current, out var btn))
            btn.ButtonPressed = true;
    }

    private void RecordRecent(MaterialType material)
    {
        // Move-to-front with a cap of three. With [A, B, C], choosing C gives [C, A, B]. Then
        // choosing D gives [D, C, A, B], which is trimmed to [D, C, A].
        _recent.Remove(material);
        _recent.Insert(0, material);
        while (_recent.Count > 3)
            _recent.RemoveAt(_recent.Count - 1);

        // Persist
        SettingsStore.LoadIfNeeded();
        // Applies the same edit to the saved list, which is kept apart from _recent.
        var store = SettingsStore.Current.Recent;
        store.Remove(material);
        store.Insert(0, material);
        while (store.Count > 3) store.RemoveAt(store.Count - 1);
        SettingsStore.Save();

        RefreshRecentRow();
    }

    private void SelectMaterial(MaterialType material)
    {
        if (_materialButtons.TryGetValue(material, out var btn))
        {
            // Pressing through the shared group unpresses whichever tile was pressed before.
            btn.ButtonPressed = true;
            return;
        }
        // fallback
        if (_elementGrid.GetChildCount() > 0)
            (_elementGrid.GetChild(0) as Button)!.ButtonPressed = true;
    }

    public MaterialType GetCurrentMaterial()
    {
        // Returns the first pressed entry the dictionary yields. If none is pressed, it returns
        // any mapped material, and only an empty map yields EMPTY.
        foreach (var kvp in _materialButtons)
        {
            if (kvp.Value.ButtonPressed)
                return kvp.Key;
        }
        // fallback to whatever exists
        foreach (var kvp in _materialButtons)
            return kvp.Key;
        return MaterialType.EMPTY;
    }

    public Texture2D GetMaterialIcon(MaterialType material)
    {
        // Returns null when there is no database or no blueprint for the material; a blueprint's
        // Icon itself may also be null.
        if (MagicPixelFactory.Database == null)
            return null;
        if (MagicPixelFactory.Database.Materials.TryGetValue(material, out var bp))
            return bp.Icon;
        return null;
    }
}
