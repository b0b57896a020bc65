using Godot;

namespace MagicPixelEngine;

/// <summary>
/// Writes pixels straight into the buffer, without the material tables' actions.
/// </summary>
public static class WorldMutator
{
    /// <summary>
    /// Makes the pixel the only content of cell (wx, wy): whatever the cell held is destroyed,
    /// and the cell is marked so the next step simulates the new pixel.
    /// </summary>
    public static void SpawnPixel(SlidingBuffer buffer, int wx, int wy, MagicPixel pixel)
    {
        ref Cell cell = ref buffer.At(wx, wy);
        cell.DestroyAllPixels(buffer, wx, wy);

        cell.Pixel = pixel;
        cell.Dirty = true;
        pixel.Data.CurrentPosition = new Vector2I(wx, wy);
        if (pixel.Data.Ttl > 0) LifetimeManager.Instance.ScheduleExpiration(pixel, wx, wy);

        buffer.TrackPixelChange(wx, wy);
    }
}
