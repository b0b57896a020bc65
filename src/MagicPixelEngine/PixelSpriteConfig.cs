/*
 * Holds the settings for a pixel sprite. Its init-only properties are fixed after construction, so
 * changed settings need a new instance or a with-expression copy.
 */
using System.Collections.Generic;

namespace MagicPixelEngine
{
    public record PixelSpriteConfig
    {
        public string ParticlePathsJson { get; init; } = "";
        public int TicksPerFrame { get; init; } = 4;
        public int MoveSpeed { get; init; } = 1;
        public bool AffectedByGravity { get; init; } = true;
        public bool CanFly { get; init; } = true;
        public float FlySpeed { get; init; } = 1.5f;
        public float JumpHeight { get; init; } = 20f;
        public float JumpTicksToPeak { get; init; } = 20f;
        public float JumpTicksToDescent { get; init; } = 15f;
        /// <summary>
        /// Left null unless it is set when the config is created.
        /// </summary>
        public Dictionary<string, ColourMap> ColourMaps { get; init; }
    }
}
