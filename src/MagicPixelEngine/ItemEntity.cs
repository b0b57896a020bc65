/*
 * Runs a falling item built from coloured pixels read from a particle-path JSON. Spawning creates
 * one pixel per colour and gives them all a shared random group id. Each update adds gravity until
 * the item is grounded, then moves it down one cell at a time. A move checks every pixel's target
 * cell first and shifts the whole set only if none is blocked. A PixelSpriteBase that interacts
 * with the item picks it up.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace MagicPixelEngine
{
    public partial class ItemEntity : Entity
    {
        private readonly ParticlePathSet _paths;
        private Vector2 _velocity;
        private const float Gravity = 1.5f;
        private readonly Dictionary<string, ColourMap> _activeColourMaps;

        public ItemEntity(Vector2I startPos, Simulation sim, string particlePathJson, Dictionary<string, ColourMap> colourMaps = null)
            : base(startPos, sim, MaterialType.STATIC)
        {
            _paths = new ParticlePathSet(particlePathJson);
            // Copies the caller's dictionary, so adding or removing maps there later does not
            // change this item.
            _activeColourMaps = colourMaps != null ? new Dictionary<string, ColourMap>(colourMaps) : new();
            Spawn();
        }

        protected override void Spawn()
        {
            // The result is always between 1 and 254, so zero and 255 are never used as a group
            // id.
            byte id = (byte)((GD.Randi() % 254) + 1);
            byte stackOrder = 0;
            foreach (int rgb in _paths.ColourOrder)
            {
                _paths.Recipes.TryGetValue(rgb, out var r);
                var p = MagicPixelFactory.Make(r?.Material ?? MaterialType.STATIC);
                p.Data.GroupId = id;
                p.Data.Flags |= (uint)PixelFlags.IsSpritePixel;
                p.Data.StackingOrder = stackOrder;
                // A position of (-1, -1) marks the pixel as not yet placed in the buffer.
                pixelEntries[rgb] = new PixelEntry(p, new Vector2I(-1, -1), stackOrder);
                _pixelToOriginalRgb[p] = rgb;
                stackOrder++;
            }
            ApplyColourMaps();
            PlaceAllPixels();
        }

        public override void Update()
        {
            base.Update();
            // Falling speed grows by 1.5 per airborne tick and is capped at 20 cells. After two
            // airborne ticks it is 3, so the item moves three cells.
            if (CheckIsOnGround()) _velocity.Y = 0;
            else { _velocity.Y += Gravity; _velocity.Y = Mathf.Min(_velocity.Y, 20f); }

            // Math.Round rounds halves to even, so 1.5 becomes 2 and 4.5 becomes 4.
            var offset = new Vector2I(0, (int)Math.Round(_velocity.Y));
            if (offset != Vector2I.Zero) SweepAndMove(offset);
        }

        public void OnInteract(Entity interactor)
        {
            if (interactor is PixelSpriteBase npc) { GD.Print($"Item {Name} coletado por {npc.Name}!"); npc.SetCarryingEgg(true); Destroy(); }
        }

        private bool SweepAndMove(Vector2I offset)
        {
            bool blocked = false;
            int sy = Mathf.Sign(offset.Y);
            // The item moves one cell per step, and any blocked step ends the rest of the move.
            for (int i = 0; i < Math.Abs(offset.Y); i++)
                if (!MoveCharacterOneStep(0, sy)) { blocked = true; break; }
            return blocked;
        }

        private bool MoveCharacterOneStep(int dx, int dy)
        {
            var moveOffset = new Vector2I(dx, dy);
            bool canMove = true;
            // Cells the item already occupies do not block it. A filled cell blocks only when
            // ProbeForAction returns null.
            ForEachActivePixel((entry, rgb, localPos) =>
            {
                var p = localPos + position + moveOffset;
                if (!InsideSimBounds(p)) { canMove = false; return false; }
                if (!buffer.At(p.X, p.Y).IsEmpty && !occupiedCells.Contains(p) && PixelPlacer.ProbeForAction(entry.Pixel, buffer, p.X, p.Y) == null) { canMove = false; return false; }
                return true;
            });

            if (!canMove) return false;
            // Every pixel is lifted before any is placed again, so pixels cannot collide with the
            // item's own old cells.
            foreach (var entry in pixelEntries.Values) if (!entry.IsDestroyed && entry.Position.X != -1) { buffer.DetachPixel(entry.Position.X, entry.Position.Y, entry.Pixel); entry.Position = new(-1, -1); }
            position += moveOffset;
            PlaceAllPixels();
            return true;
        }

        private void PlaceAllPixels()
        {
            ForEachActivePixel((entry, rgb, localPos) =>
            {
                var p = localPos + position;
                // A pixel whose placement fails keeps its position, which is (-1, -1) after a
                // move.
                if (PixelPlacer.TryPlace(entry.Pixel, buffer, p.X, p.Y)) entry.Position = p;
                return true;
            });
            UpdateOccupiedCells();
        }

        private bool CheckIsOnGround()
        {
            bool canMoveDown = true;
            ForEachActivePixel((entry, rgb, local) =>
            {
                var p = local + position + Vector2I.Down;
                if (!InsideSimBounds(p)) { canMoveDown = false; return false; }
                if (!buffer.At(p.X, p.Y).IsEmpty && !occupiedCells.Contains(p) && PixelPlacer.ProbeForAction(entry.Pixel, buffer, p.X, p.Y) == null) { canMoveDown = false; return false; }
                return true;
            });
            // Grounded means at least one pixel is blocked below, including when it is at the
            // bottom edge.
            return !canMoveDown;
        }

        private bool ForEachActivePixel(Func<PixelEntry, int, Vector2I, bool> processor)
        {
            foreach (var (rgb, entry) in pixelEntries)
            {
                if (entry.IsDestroyed) continue;
                // Only the first frame of each colour's "default" track is used. Colours whose
                // first frame is empty are skipped.
                var track = _paths.Tracks[rgb]["default"];
                if (track.Length == 0 || !track[0].HasValue) continue;
                // Iteration stops at the first false from the processor, and the method then
                // returns false.
                if (!processor(entry, rgb, track[0].Value)) return false;
            }
            return true;
        }

        public List<Vector2I> GetActivePixelWorldPositions()
        {
            var positions = new List<Vector2I>();
            ForEachActivePixel((entry, rgb, localPos) => { positions.Add(position + localPos); return true; });
            return positions;
        }

        public void ApplyColourMaps()
        {
            foreach (var (rgb, entry) in pixelEntries)
            {
                if (entry.IsDestroyed) continue;
                var finalColor = RgbIntToColor(rgb);
                // The pixel keeps its key colour unless its recipe names a group that has a map,
                // and that map maps this colour.
                if (_paths.Recipes.TryGetValue(rgb, out var recipe) && recipe?.Group != null && _activeColourMaps.TryGetValue(recipe.Group, out var map) && map != null && map.TryMap(rgb, out var mapped))
                    finalColor = mapped;
                entry.Pixel.Data.Color = finalColor;
            }
        }

        /// <summary>
        /// For example, 0xFF8000 unpacks to red 1, green about 0.5, and blue 0.
        /// </summary>
        private static Color RgbIntToColor(int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        /// <summary>
        /// Casting to uint makes negative coordinates huge, so one comparison checks both ends of
        /// each axis.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)] private static bool InsideSimBounds(Vector2I p) => (uint)p.X < (uint)Globals.SimulationWidth && (uint)p.Y < (uint)Globals.SimulationHeight;
    }
}
