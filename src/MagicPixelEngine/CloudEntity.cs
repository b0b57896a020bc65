using System.Collections.Generic;
using Godot;

namespace MagicPixelEngine;

/// <summary>
/// CloudEntity - Entity representing a cloud composed of STEAM pixels that can move, grow,
/// re-shape over time, and produce rain.
/// </summary>
public partial class CloudEntity : Entity
{
    // Constants
    private const int MinDropsPerUpdate = 1; // Minimum water drops to drop per frame
    private const int MaxDropsPerUpdate = 3; // Maximum water drops to drop per frame

    // Cloud properties
    public bool IsDestroyed { get; private set; }
    private readonly Vector2I _size;
    private readonly Vector2I _moveDirection;
    private readonly RandomNumberGenerator _rng = new();
    private bool _isRaining;

    /// <summary>
    /// The pixels are spawned before the rain flag is applied. Because _isRaining starts false,
    /// SetRaining(false) returns early, so a cloud created without rain keeps the colour given by
    /// the factory.
    /// </summary>
    public CloudEntity(Vector2I startPos, Simulation sim, Vector2I size, Vector2I moveDirection,
        bool startsRaining = true)
        : base(startPos, sim, MaterialType.STEAM)
    {
        IsDestroyed = false;
        _size = size;
        _moveDirection = moveDirection;

        _rng.Randomize();
        Spawn();
        SetRaining(startsRaining);
    }

    public void SetRaining(bool isRaining)
    {
        // Repeated calls with the same value skip recolouring every pixel.
        if (_isRaining == isRaining) return;

        _isRaining = isRaining;
        UpdatePixelColors();
    }

    private void UpdatePixelColors()
    {
        // When raining, cloud is darker gray; when not raining, it's bright white
        Color newColor = _isRaining
            ? new Color(0.6f, 0.6f, 0.65f, 0.6f)
            : new Color(1.0f, 1.0f, 1.0f, 0.5f);

        foreach (PixelEntry entry in pixelEntries.Values)
        {
            // Entries whose pixel the buffer has already removed are skipped. Their Pixel may no
            // longer be in the grid.
            if (!entry.IsDestroyed) entry.Pixel.Data.Color = newColor;
        }
    }

    protected override void Spawn()
    {
        // Keys only advance on a successful placement, so pixelEntries keys run 0..n-1 with no gaps, even
        // when cells are clipped or already occupied.
        int spawnOrder = 0;
        for (int y = 0; y < _size.Y; y++)
        {
            for (int x = 0; x < _size.X; x++)
            {
                Vector2I pos = position + new Vector2I(x, y);

                // Cells outside the grid are skipped, so a cloud spawned partly off-screen has
                // fewer pixels than size.X * size.Y.
                if (pos.X < 0 || pos.Y < 0 || pos.X >= Globals.SimulationWidth || pos.Y >= Globals.SimulationHeight)
                    continue;

                MagicPixel steamPixel = MagicPixelFactory.Make(MaterialType.STEAM);
                PixelEntry entry = new(steamPixel, pos, spawnOrder);

                // Steam placed here is marked with NON_ENTITY_PIXEL.
                steamPixel.Data.Flags |= (uint)PixelFlags.NON_ENTITY_PIXEL;

                if (PixelPlacer.TryPlace(steamPixel, buffer, pos.X, pos.Y))
                {
                    pixelEntries[spawnOrder] = entry;
                    _pixelToOriginalRgb[steamPixel] = spawnOrder;
                    spawnOrder++;
                }
            }
        }

        // This must run after all placements, so that the collision check in Update can recognise
        // the cloud's own cells.
        UpdateOccupiedCells();
    }

    public override void Update()
    {
        base.Update();

        // If raining, emit water droplets from the bottom of the cloud
        if (_isRaining)
        {
            // RandiRange includes both ends, so each update emits 1 to 3 drops.
            int dropCount = _rng.RandiRange(MinDropsPerUpdate, MaxDropsPerUpdate);
            // This is the row just below the cloud. For example, position.Y = 10 and size.Y = 4
            // cover rows 10..13, so drops appear in row 14.
            int dropY = position.Y + _size.Y; // Bottom edge of the cloud
            int dropXStart = position.X;
            int dropXEnd = position.X + _size.X - 1;

            // Ensure bounds are valid
            if (dropXStart <= dropXEnd && dropY >= 0 && dropY < Globals.SimulationHeight)
            {
                for (int i = 0; i < dropCount; i++)
                {
                    // Pick a random column across the cloud width
                    int dropX = _rng.RandiRange(dropXStart, dropXEnd);
                    Vector2I dropPos = new(dropX, dropY);

                    // Only spawn if the space is empty (nothing in the entities layer)
                    if (dropPos.X >= 0 && dropPos.X < Globals.SimulationWidth && buffer.At(dropPos.X, dropPos.Y).IsEmpty)
                    {
                        MagicPixel waterDrop = MagicPixelFactory.Make(MaterialType.WATER);
                        // Drops are not added to pixelEntries. Once placed they are ordinary water and do
                        // not belong to the cloud.
                        PixelPlacer.TryPlace(waterDrop, buffer, dropPos.X, dropPos.Y);
                    }
                }
            }
        }

        // Move cloud

        Dictionary<int, Vector2I> requestedMoves = new();
        HashSet<int> pixelsRequestingDeath = new();

        // Phase 1: Calculate Intents
        foreach ((int key, PixelEntry entry) in pixelEntries)
        {
            if (entry.IsDestroyed) continue;

            // Every pixel shifts by the same step, so a target held by one of our own pixels will
            // be vacated this update. It counts as a free cell, based on occupiedCells from the
            // previous update.
            Vector2I targetPos = entry.Position + _moveDirection;

            // Screen Boundary Check - Pixels crossing the boundary must die
            if (targetPos.X < 0 || targetPos.X >= Globals.SimulationWidth ||
                targetPos.Y < 0 || targetPos.Y >= Globals.SimulationHeight)
            {
                pixelsRequestingDeath.Add(key);
                continue;
            }

            // Check for foreign collision - if something else is there, mark for death
            if (!buffer.At(targetPos.X, targetPos.Y).IsEmpty && !occupiedCells.Contains(targetPos))
            {
                // Target space is not empty and not occupied by us - it's a foreign pixel.
                pixelsRequestingDeath.Add(key);
            }
            else
            {
                // Valid move (either empty or one of our own pixels)
                requestedMoves[key] = targetPos;
            }
        }

        // Phase 2: Detach Execution
        // First, detach all pixels that are moving or dying to ensure we don't ghost-destroy 
        // our own pixels when we swap positions.
        foreach ((int key, PixelEntry entry) in pixelEntries)
        {
            // All movers are detached before any are re-placed. Otherwise a pixel moving into a
            // cell still held by a sibling would collide with or destroy it.
            bool isMoving = requestedMoves.ContainsKey(key);
            bool isDying = pixelsRequestingDeath.Contains(key);
            if (isMoving || isDying)
            {
                buffer.DetachPixel(entry.Position.X, entry.Position.Y, entry.Pixel);
            }
        }

        // Phase 3: Cleanup Deaths
        foreach (int key in pixelsRequestingDeath)
        {
            // Dying pixels were already detached in the previous phase. Dropping their entries
            // here keeps Destroy from acting on them again later.
            if (pixelEntries.TryGetValue(key, out PixelEntry entry))
            {
                // Unregister death mapping
                if (_pixelToOriginalRgb.ContainsKey(entry.Pixel))
                    _pixelToOriginalRgb.Remove(entry.Pixel);

                pixelEntries.Remove(key);
            }
        }

        // Phase 4: Re-attachment
        foreach ((int key, Vector2I targetPos) in requestedMoves)
        {
            if (pixelEntries.TryGetValue(key, out PixelEntry entry))
            {
                entry.Position = targetPos;
                // Entries that were not in pixelEntries, such as deaths handled above, are never re-placed.
                PixelPlacer.TryPlace(entry.Pixel, buffer, targetPos.X, targetPos.Y);
            }
        }

        // Check if there are no more pixels
        if (pixelEntries.Count == 0)
        {
            // Once every pixel has left the grid or been blocked, the cloud removes itself.
            // position is not advanced.
            Destroy();
            return;
        }

        // Update tracking and occupied cells
        UpdateOccupiedCells();
        // Advancing by the same step as the pixels keeps the rain row and the drop columns aligned
        // with the cloud body.
        position += _moveDirection;
    }

    public override void Destroy()
    {
        // This guard stops a second call from Update or _ExitTree from repeating the teardown.
        if (IsDestroyed) return;
        IsDestroyed = true;
        base.Destroy(); // Pass to entity one to clean up
    }
}
