using System.Collections.Generic;

namespace MagicPixelEngine
{
    /// <summary>
    /// Holds the properties of a combustible material, including its behavior when on fire.
    /// </summary>
    public struct FlammableProperties
    {
        /// <summary>Temperature at which the material ignites (0-1000). A high value (32767) indicates non-flammable.</summary>
        public short IgnitionTemperature;
        /// <summary>Heat value released at each combustion step. Higher value = faster spread of fire.</summary>
        public byte HeatReleased;
        /// <summary>Damage dealt per combustion step while on fire. Used for entity damage systems.</summary>
        public byte Damage;
        /// <summary>Chance for the pixel to be destroyed in a single combustion step (0.0-1.0). Higher value = faster burnout.</summary>
        public float ConsumeChance;
        /// <summary>The chance to produce a smoke particle when consumed. Higher value = faster burnout.</summary>
        public float SmokeChance;
        /// <summary>The chance to produce a flame particle when consumed. Higher value = faster burnout.</summary>
        public float FlameChance;
        /// <summary>What material remains after the pixel is consumed. Defaults to EMPTY (complete burnout).</summary>
        public MaterialType BurnResidue;
    }

    /// <summary>
    /// Catalogs all materials that can ignite and their associated combustion properties.
    /// </summary>
    public static class FlammableCatalog
    {
        /// <summary>
        /// Filled once in the static constructor and only read afterwards.
        /// </summary>
        private static readonly Dictionary<MaterialType, FlammableProperties> _data;

        static FlammableCatalog()
        {
            _data = new Dictionary<MaterialType, FlammableProperties>
            {
                // Oil: Спорный ignition temperature (250°C), prominent smoke production.
                { MaterialType.OIL, new FlammableProperties {
                    IgnitionTemperature = 250,
                    HeatReleased = 5,
                    Damage = 1,
                    ConsumeChance = 0.8f,
                    SmokeChance = 0.03f,
                    FlameChance = 0.1f,
                    BurnResidue = MaterialType.ASH
                }},

                // Wood: High flash point, moderate spread rate and substantial damage.
                { MaterialType.WOOD, new FlammableProperties {
                    IgnitionTemperature = 300,
                    HeatReleased = 8,
                    Damage = 1,
                    ConsumeChance = 0.6f,
                    SmokeChance = 0.02f,
                    FlameChance = 0.1f,
                    BurnResidue = MaterialType.ASH
                }},

                // Gunpowder: Low flash point, inherently explosive nature and substantial damage.
                // Using a short burning chain can simulate a lower ignition temperature.
                { MaterialType.GUNPOWDER, new FlammableProperties {
                    IgnitionTemperature = 200,
                    HeatReleased = 15,
                    Damage = 2,
                    ConsumeChance = 0.9f,
                    SmokeChance = 0.01f,
                    FlameChance = 0.4f,
                    BurnResidue = MaterialType.EMPTY
                }},

                // Spore: Medium flash point, maintains high rate of consumption and substantial damage.
                { MaterialType.SPORE, new FlammableProperties {
                    IgnitionTemperature = 180,
                    HeatReleased = 2,
                    Damage = 1,
                    ConsumeChance = 0.95f,
                    SmokeChance = 0.2f,
                    FlameChance = 0.15f, // это не fire pixel, огонь будет идти только через дым
                    BurnResidue = MaterialType.ASH
                }},

                // Grass: High flash point, low heat release.
                { MaterialType.GRASS, new FlammableProperties {
                    IgnitionTemperature = 300,
                    HeatReleased = 3,
                    Damage = 1,
                    ConsumeChance = 0.7f,
                    SmokeChance = 0.05f,
                    FlameChance = 0.05f,
                    BurnResidue = MaterialType.ASH
                }},
            };
        }

        /// <summary>
        /// Retrieves the flammable properties for a given material.
        /// </summary>
        /// <param name="material">The material type to look up.</param>
        /// <returns>The properties struct if found, otherwise default.</returns>
        public static FlammableProperties GetProperties(MaterialType material)
        {
            // A material missing from the table gets all-zero properties, including
            // IgnitionTemperature 0. Call GetIgnitionTemperature when a non-flammable material
            // needs the 32767 fallback.
            _data.TryGetValue(material, out var props);
            return props;
        }

        /// <summary>
        /// Gets the ignition temperature for a specific material.
        /// </summary>
        /// <param name="material">The material to query.</param>
        /// <returns>The ignition temperature, or a very high number if not flammable.</returns>
        public static short GetIgnitionTemperature(MaterialType material)
        {
            // short.MaxValue (32767) is the non-flammable marker described on IgnitionTemperature.
            if (_data.TryGetValue(material, out var props))
            {
                return props.IgnitionTemperature;
            }
            // Return a high value to ensure it doesn't ignite by default
            return short.MaxValue;
        }

        /// <summary>
        /// Gets the burn residue for a specific material.
        /// </summary>
        /// <param name="material">The material to query.</param>
        /// <returns>The burn residue material, or EMPTY if not defined.</returns>
        public static MaterialType GetBurnResidue(MaterialType material)
        {
            // EMPTY covers two cases that look the same to the caller: a material with no entry,
            // and a material that burns away completely, such as GUNPOWDER.
            if (_data.TryGetValue(material, out var props))
            {
                return props.BurnResidue;
            }
            // Default to EMPTY if no specific residue is defined
            return MaterialType.EMPTY;
        }
    }
}
