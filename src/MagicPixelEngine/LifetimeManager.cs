using Godot;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace MagicPixelEngine;

public sealed class LifetimeManager
{
    /// <summary>
    /// Shared single instance; expirations are keyed by absolute simulation frame.
    /// </summary>
    public static LifetimeManager Instance { get; } = new();

    private uint _lastProcessedFrame;
    /// <summary>
    /// Bags are concurrent because scheduling can come from parallel chunk steps.
    /// </summary>
    private readonly ConcurrentDictionary<uint, ConcurrentBag<(MagicPixel Pixel, Vector2I Pos, uint ScheduleId)>> _expirationsByFrame = new();

    private LifetimeManager() { }

    /// <summary>
    /// Schedules the destruction of a pixel after a certain number of frames.
    /// </summary>
    /// <param name="pixel">Pixel to be destroyed.</param>
    /// <param name="x">Current X global coordinate.</param>
    /// <param name="y">Current Y global coordinate.</param>
    /// <param name="lifetimeInFrames">Duration in frames before destroying (0 to disable).</param>
    public void ScheduleExpiration(MagicPixel pixel, int x, int y, uint lifetimeInFrames)
    {
        // The parameter is unsigned, so this only catches 0; a zero lifetime clears Ttl and
        // schedules nothing.
        if (lifetimeInFrames <= 0)
        {
            pixel.Data.Ttl = 0;
            return;
        }

        uint targetFrame = SimulationManager.Instance.Frame + lifetimeInFrames;
        // Bumping ScheduleId makes any earlier entry for this pixel stale; the byte wraps after
        // 256 reschedules.
        pixel.Data.ScheduleId++;
        pixel.Data.Ttl = targetFrame;
        _expirationsByFrame
            .GetOrAdd(targetFrame, _ => [])
            .Add((pixel, new Vector2I(x, y), (uint)pixel.Data.ScheduleId));
    }

    /// <summary>
    /// Schedules a pixel for lifetime expiration using its Data.Ttl (absolute frame).
    /// Ensures Data.Ttl is set before calling.
    /// </summary>
    public void ScheduleExpiration(MagicPixel pixel, int x, int y)
    {
        // Uses Data.Ttl as the absolute target frame; a Ttl already in the past is never
        // processed.
        pixel.Data.ScheduleId++;
        _expirationsByFrame
            .GetOrAdd(pixel.Data.Ttl, _ => [])
            .Add((pixel, new Vector2I(x, y), (uint)pixel.Data.ScheduleId));
    }

    /// <summary>
    /// Processes any pixel destruction scheduled for the current frame.
    /// Removes from the buffer only if the pixel identity still matches.
    /// </summary>
    public void ProcessExpirations(SlidingBuffer buffer)
    {
        uint currentFrame = SimulationManager.Instance.Frame;

        // Catches up on every frame skipped since the last call, so no bucket is missed when
        // frames jump.
        for (uint f = _lastProcessedFrame + 1; f <= currentFrame; f++)
        {
            if (_expirationsByFrame.TryRemove(f, out var bag))
            {
                foreach (var (pixel, pos, scheduledId) in bag)
                {
                    // Only destroy if the schedule is still current and the pixel is still in place
                    if (pixel.Data.Ttl           == f          &&
                        pixel.Data.ScheduleId     == scheduledId &&
                        SimulationManager.InBounds(pos.X, pos.Y) &&
                        buffer.At(pos.X, pos.Y).ContainsPixel(pixel))
                    {
                        new DestroyAction(buffer, pos.X, pos.Y, pixel).Execute();
                    }
                }
            }
        }
        _lastProcessedFrame = currentFrame;
    }
}
