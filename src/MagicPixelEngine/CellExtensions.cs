using System;
using System.Runtime.CompilerServices;

namespace MagicPixelEngine;

/// <summary>
/// Extension methods for Cell struct
/// </summary>
public static class CellExtensions
{
    /// <summary>
    /// Checks if a Cell contains a specific pixel by reference
    /// </summary>
    /// <param name="pixelToFind">The pixel you're looking for</param>
    /// <returns>True if the pixel exists in this cell's linked list</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool ContainsPixel(this ref Cell cell, MagicPixel pixelToFind)
    {
        // The chain starts at the cell's head pixel and follows Child links; an empty cell returns
        // false without touching the argument.
        MagicPixel current = cell.Pixel;

        while (current != null)
        {
            // Matches by identity, not equality, so a different pixel with identical data is not
            // found.
            if (ReferenceEquals(current, pixelToFind))
                return true;

            current = current.Child;
        }

        return false;
    }

    /// <summary>
    /// Gets all pixel with Flag
    /// </summary>
    /// <param name="flagsToFind">The flags you are looking for</param>
    /// <returns>All pixel wirh Flag</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static System.Collections.Generic.IEnumerable<MagicPixel> GetAllWithFlags(
        this Cell cell,
        PixelFlags flagsToFind)
    {
        // Lazy iterator over a copy of the cell, so pixels linked or unlinked after enumeration
        // starts may or may not be seen.
        MagicPixel current = cell.Pixel;

        while (current != null)
        {
            // Every bit in flagsToFind must be set; passing several flags asks for all of them,
            // and None matches every pixel.
            if (current.HasFlag(flagsToFind))
                yield return current;

            current = current.Child;
        }
    }

    /// <summary>
    /// Gets the first pixel with Flag
    /// </summary>
    /// <param name="flagToFind">The flags you are looking for</param>
    /// <returns>The first pixel wirh Flag</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static MagicPixel GetFirstWithFlag(
        this ref Cell cell,
        PixelFlags flagToFind)
    {
        // Returns null when the cell is empty or no pixel carries all requested flags.
        MagicPixel current = cell.Pixel;

        while (current != null)
        {
            if (current.HasFlag(flagToFind))
                return current;

            current = current.Child;
        }

        return null;
    }

    /// <summary>
    /// Checks if any pixel in the cell is also in the given dictionary as a key
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool ContainsAnyPixelIn<TValue>(
        this ref Cell cell,
        System.Collections.Generic.IDictionary<MagicPixel, TValue> dictionary)
    {
        var current = cell.Pixel;

        while (current != null)
        {
            // Stops at the first match, so the cost is at most one lookup per pixel in the chain.
            if (dictionary.ContainsKey(current))
                return true;

            current = current.Child;
        }

        return false;
    }

    /// <summary>
    /// Get the first Pixel with specified type
    /// </summary>
    /// <param name="materialToFind">The material you are looking for</param>
    /// <returns>The first material pixel</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static MagicPixel GetFirstWithMaterial(
        this ref Cell cell,
        MaterialType materialToFind)
    {
        // Returns the head-most match; null when nothing in the chain has that material.
        MagicPixel current = cell.Pixel;

        while (current != null)
        {
            if (current.Data.Material == materialToFind)
                return current;

            current = current.Child;
        }

        return null;
    }

    /// <summary>
    /// Destroys all pixels for the given cell
    /// </summary>
    /// <param name="buffer">The Sliding Buffer to modify</param>
    /// <param name="x">Cell X position</param>
    /// <param name="y">Cell Y position</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void DestroyAllPixels(
        this ref Cell cell,
        SlidingBuffer buffer,
        int x,
        int y)
    {
        MagicPixel current = cell.Pixel;

        while (current != null)
        {
            // Child is read before the destroy runs, because destroying the pixel may unlink it
            // and clear its Child.
            MagicPixel nextChild = current.Child;
            new DestroyAction(buffer, x, y, current).Execute();
            current = nextChild;
        }
    }

    /// <summary>
    /// Heats all pixel in Cell
    /// </summary>
    /// <param name="amount">Heat</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void IncreaseTemperature(
        this ref Cell cell,
        short amount)
    {
        MagicPixel current = cell.Pixel;

        while (current != null)
        {
            // Data is copied out, changed and written back; changing the copy alone would leave
            // the pixel unchanged.
            var data = current.Data;
            // Short addition wraps on overflow in an unchecked context, so very large amounts can
            // flip the temperature sign.
            data.Temperature += amount;
            current.Data = data;
            current = current.Child;
        }
    }

    /// <summary>
    /// Applies a velocity impulse to every pixel currently stored in the cell.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ApplyImpulseToAllPixels(
       this ref Cell cell,
       float impulseX, float impulseY)
    {
       // Round impulse to integer pixels per tick — the velocity movement system
       // is pixel-based, so fractional impulses below 0.5 px/tick round to zero.
        int vx = Godot.Mathf.RoundToInt(impulseX);
        // Example: impulse (0.4, 1.6) rounds to (0, 2), so only vertical velocity changes.
        int vy = Godot.Mathf.RoundToInt(impulseY);
        // Nothing to add after rounding, so the chain walk is skipped.
        if (vx == 0 && vy == 0) return;

        MagicPixel current = cell.Pixel;
        while (current != null)
        {
            var data = current.Data;
            // The impulse adds to existing velocity rather than replacing it, so repeated pushes
            // accumulate.
            data.Velocity = new Godot.Vector2I(data.Velocity.X + vx, data.Velocity.Y + vy);
            current.Data = data;
            current = current.Child;
        }
    }
}
