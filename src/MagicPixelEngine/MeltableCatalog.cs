using System.Collections.Generic;

namespace MagicPixelEngine
{
    /// <summary>
    /// Holds the properties of a material that can melt.
    /// </summary>
    public struct MeltableProperties
    {
        /// <summary>
        /// The temperature at which the material melts (0-1000).
        /// </summary>
        public short MeltingPoint;

        /// <summary>
        /// The material type that this pixel transforms into when it melts.
        /// </summary>
        public MaterialType MeltedMaterial;
    }

    /// <summary>
    /// Catalogs all materials that have the MELTABLE flag and their melting data.
    /// </summary>
    public static class MeltableCatalog
    {
        /// <summary>
        /// Filled once in the static constructor and only read afterwards.
        /// </summary>
        private static readonly Dictionary<MaterialType, MeltableProperties> _data;

        static MeltableCatalog()
        {
            _data = new Dictionary<MaterialType, MeltableProperties>
            {
                { MaterialType.ICE, new MeltableProperties { MeltingPoint = 0, MeltedMaterial = MaterialType.WATER } },
                { MaterialType.RED_SLIME_ICE, new MeltableProperties { MeltingPoint = 0, MeltedMaterial = MaterialType.BLOOD } },
                { MaterialType.BRIMSTONE, new MeltableProperties { MeltingPoint = 0, MeltedMaterial = MaterialType.WATER } },
                { MaterialType.ROCK, new MeltableProperties { MeltingPoint = 1000, MeltedMaterial = MaterialType.LAVA } },
            };
        }

        /// <summary>
        /// A material missing from the table gets default, with MeltingPoint 0.
        /// </summary>
        public static MeltableProperties GetProperties(MaterialType material)
        {
            if (_data.TryGetValue(material, out var props)) return props;
            return default;
        }

        /// <summary>
        /// Gets the melting point for a specific material.
        /// </summary>
        /// <param name="material">The material to query.</param>
        /// <returns>The melting point, or 0 if not meltable.</returns>
        public static short GetMeltingPoint(MaterialType material)
        {
            // Returns 0 for materials missing from the table, the same value ICE uses. A caller
            // can only tell the two apart through GetMeltedMaterial returning EMPTY.
            if (_data.TryGetValue(material, out var props))
            {
                return props.MeltingPoint;
            }
            return 0;
        }

        /// <summary>
        /// Gets the melted material for a specific material.
        /// </summary>
        /// <param name="material">The material to query.</param>
        /// <returns>The melted material, or EMPTY if not found.</returns>
        public static MaterialType GetMeltedMaterial(MaterialType material)
        {
            if (_data.TryGetValue(material, out var props))
            {
                return props.MeltedMaterial;
            }
            return MaterialType.EMPTY;
        }
    }
}
