using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Godot;

namespace MagicPixelEngine;

// Support types for managing sprite logic
public sealed class LocalPixelEntry
{
    public MagicPixel Pixel;
    /// <summary>
    /// Position is reassigned as the sprite moves, while LocalOffset and Order stay fixed from
    /// construction.
    /// </summary>
    public Vector2I Position;        // mutable global position
    public readonly Vector2I LocalOffset;  // immutable local offset from origin
    public readonly int Order;       // original order index
    public bool IsDestroyed;

    public LocalPixelEntry(MagicPixel p, Vector2I initialPos, Vector2I localOffset, int order)
    {
        Pixel = p;
        Position = initialPos;
        LocalOffset = localOffset;
        Order = order;
        // Entries start alive; IsDestroyed marks removal without dropping the entry.
        IsDestroyed = false;
    }
}
