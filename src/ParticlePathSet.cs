/*
 * Loads a JSON file of per-colour frame positions into lookup tables. The constructor reads the
 * canvas size from "meta", then the named animation frame ranges, then walks up to four colour
 * sections in a fixed order. Each "#RRGGBB" key becomes an rgb24 int with one position array per
 * animation, sized to that animation's range. Colours are recorded in ColourOrder on first sight,
 * along with the section they first came from. Every colour ends up with a Recipes entry, which is
 * null unless a valid recipe was given under particle_paths.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using MagicPixelEngine;

/// <summary>
/// Holds the animation tracks for every RGB-24-bit colour that appears in the JSON.
/// Key   = rgb24 int.
/// Value = per-animation array of optional positions, indexed by frame.
/// </summary>
public sealed class ParticlePathSet
{
    public readonly Dictionary<int, Dictionary<string, Vector2I?[]>> Tracks;
    public readonly Dictionary<string, (int start, int end)> AnimRanges;
    public readonly Dictionary<int, Recipe> Recipes;
    public readonly List<int> ColourOrder;
    public readonly Dictionary<int, string> RgbSourceSection;
    public Vector2I CanvasSize {get;}

    /// <summary>
    /// Has to run before the colour is added to Tracks, since the Tracks check is what marks first
    /// sight; a colour repeated in a later section keeps its first section and its place in
    /// ColourOrder.
    /// </summary>
    private void RegisterColour(int rgb, string sourceSection)
    {
        // Only add on first sight
        if (!Tracks.ContainsKey(rgb))
        {
            ColourOrder.Add(rgb);
            RgbSourceSection[rgb] = sourceSection;
        }
    }


    public sealed record Recipe(MaterialType Material, string? Group, int? Layer);

    public ParticlePathSet(string jsonPath)
    {
        Tracks   = new();
        AnimRanges = new();
        Recipes  = new();
        ColourOrder = new();
        RgbSourceSection = new();
        

        using var f = FileAccess.Open(jsonPath, FileAccess.ModeFlags.Read);
        using var document = JsonDocument.Parse(f.GetAsText());
        var root = document.RootElement;

        //  Metadata
        var metaElement = root.GetProperty("meta");
        CanvasSize = new Vector2I(
            metaElement.GetProperty("w").GetInt32(),
            metaElement.GetProperty("h").GetInt32()
        );
        
        // Parse animation ranges
        var animElement = root.GetProperty("animations");
        foreach (var anim in animElement.EnumerateObject())
        {
            AnimRanges[anim.Name] = (
                anim.Value[0].GetInt32(),
                anim.Value[1].GetInt32()
            );
        }

        // Families to parse (order matters for ColourOrder)
        var sectionNames = new[] { "particle_paths", "effect_paths", "damage_paths", "emission_paths" };

        foreach (var sectionName in sectionNames)
        {
            if (!root.TryGetProperty(sectionName, out var sectionElement))
                continue;  // Skip missing sections

            foreach (var colProp in sectionElement.EnumerateObject())
            {
                // Drops the first character, the leading '#', and parses the rest as hex, so
                // "#FF8000" becomes 0xFF8000 = 16744448.
                int rgb = Convert.ToInt32(colProp.Name.Substring(1, colProp.Name.Length-1), 16);
                RegisterColour(rgb, sectionName); 
                
                if (!Tracks.TryGetValue(rgb, out var colourTracks))
                    Tracks[rgb] = colourTracks = new Dictionary<string, Vector2I?[]>();

                foreach (var anim in AnimRanges)
                {
                    var (name, (start, stop)) = anim;

                    // There is one slot per frame in the inclusive range; for an animation
                    // spanning frames 4 to 7 the array has 4 slots and frame 6 lands at index 2.
                    // Frames the sequence doesn't list stay null.
                    var framePositions = new Vector2I?[stop - start + 1];
                    if (colProp.Value.TryGetProperty(name, out var seq))
                    {
                        foreach (var frameEntry in seq.EnumerateArray())
                        {
                            int frame = frameEntry[0].GetInt32();
                            var pos = frameEntry[1];
                            framePositions[frame - start] =
                                new Vector2I(pos[0].GetInt32(), pos[1].GetInt32());
                        }
                    }
                    // A colour seen again in a later section gets fresh arrays for every
                    // animation, replacing the earlier ones even where the later section lists no
                    // frames.
                    colourTracks[name] = framePositions;
                }

                // Recipe is optional and only read for particle_paths
                if (sectionName == "particle_paths" && colProp.Value.TryGetProperty("recipe", out var recEl))
                {
                    var matTxt = recEl.GetProperty("material_type").GetString()!;
                    if (!Enum.TryParse<MaterialType>(matTxt, true, out var mat))
                    {
                        GD.PrintErr($"Invalid material_type '{matTxt}' in JSON '{jsonPath}' for colour '#{rgb:X6}'. Recipe will be ignored.");
                        // The continue skips to the next colour, so the null fill below is
                        // bypassed, but the entry already exists.
                        Recipes[rgb] = null!;
                        continue;
                    }

                    string? group = recEl.TryGetProperty("colour_map_group", out var g)
                                    ? g.GetString()
                                    : null;

                    int? layer =
                        recEl.TryGetProperty("layer", out var l) ? l.GetInt32() : (int?)null;

                    // Save the parsed recipe
                    Recipes[rgb] = new Recipe(mat, group, layer);
                }
                
                // If this colour never had a recipe in particle_paths, ensure an entry exists (null)
                if (!Recipes.ContainsKey(rgb))
                    Recipes[rgb] = null!;

            }
        }
    }
}
