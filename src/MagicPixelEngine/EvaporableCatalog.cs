using System.Collections.Generic;

namespace MagicPixelEngine
{
    /// <summary>
    /// Holds the properties of an evaporable material.
    /// </summary>
    public struct EvaporableProperties
    {
        public short EvaporationTemperature; // Temperature at which the material evaporates (0-1000)
        public MaterialType EvaporatedMaterial; // The material that remains after evaporation. Can be EMPTY.
    }

    /// <summary>
    /// Catalogs all materials that can evaporate and their associated data.
    /// </summary>
    public static class EvaporableCatalog
    {
        /// <summary>
        /// Filled once in the static constructor and only read afterwards.
        /// </summary>
        private static readonly Dictionary<MaterialType, EvaporableProperties> _data;

        static EvaporableCatalog()
        {
            _data = new Dictionary<MaterialType, EvaporableProperties>
            {
                { MaterialType.WATER, new EvaporableProperties { EvaporationTemperature = 300, EvaporatedMaterial = MaterialType.STEAM } },
                { MaterialType.ACID, new EvaporableProperties { EvaporationTemperature = 90, EvaporatedMaterial = MaterialType.ACID_STEAM } },
                { MaterialType.BLOOD, new EvaporableProperties { EvaporationTemperature = 100, EvaporatedMaterial = MaterialType.BLOOD_STEAM } },
                { MaterialType.ALCOHOL, new EvaporableProperties { EvaporationTemperature = 100, EvaporatedMaterial = MaterialType.STEAM } },
                { MaterialType.POISON, new EvaporableProperties { EvaporationTemperature = 90, EvaporatedMaterial = MaterialType.ACID_STEAM } },
            };
        }

        /// <summary>
        /// Retrieves the evaporable properties for a given material.
        /// </summary>
        /// <param name="material">The material type to look up.</param>
        /// <returns>The properties struct if found, otherwise default.</returns>
        public static EvaporableProperties GetProperties(MaterialType material)
        {
            // A material missing from the table gets default properties: temperature 0 and
            // whichever MaterialType has value 0. Use the getters below for the safe fallbacks.
            _data.TryGetValue(material, out var props);
            return props;
        }

        /// <summary>
        /// Gets the evaporation temperature for a specific material.
        /// </summary>
        /// <param name="material">The material to query.</param>
        /// <returns>The evaporation temperature, or a very high number if not evaporable.</returns>
        public static short GetEvaporationTemperature(MaterialType material)
        {
            // The short.MaxValue fallback (32767) lies far above the 0-1000 range, so a threshold
            // check never passes for materials missing from the table.
            if (_data.TryGetValue(material, out var props))
            {
                return props.EvaporationTemperature;
            }
            // Return a high value to ensure it doesn't evaporate by default
            return short.MaxValue;
        }

        /// <summary>
        /// EMPTY covers two cases that look the same to the caller: a material with no entry, and a
        /// material that evaporates into nothing.
        /// </summary>
        public static MaterialType GetEvaporatedMaterial(MaterialType material)
        {
            if (_data.TryGetValue(material, out var props))
            {
                return props.EvaporatedMaterial;
            }
            // Default to EMPTY if no specific evaporated material is defined
            return MaterialType.EMPTY;
        }

    }
}
