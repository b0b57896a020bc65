/*
 * Drives a pixel sprite from outside: horizontal input comes from DesiredDirection, jumping is
 * never requested, and occupied-cell tracking does nothing.
 */
using Godot;

namespace MagicPixelEngine
{
    public partial class NpcSprite : PixelSpriteBase
    {
        public int DesiredDirection { get; set; } = 0;

        public NpcSprite(Vector2I anchor, Simulation sim, MaterialType baseMaterial, PixelSpriteConfig config)
            : base(anchor, sim, baseMaterial, config) { }

        protected override int GetDesiredHorizontalInput() => DesiredDirection;
        protected override bool IsJumpInputHeld() => false;
        protected override void UpdateOccupiedCells() { }
    }
}
