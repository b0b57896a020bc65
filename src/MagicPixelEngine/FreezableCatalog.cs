using System.Collections.Generic;

namespace MagicPixelEngine
{
    /// <summary>
    /// Holds the properties of a material that can freeze.
    /// </summary>
    public struct FreezableProperties
    {
        /// <summary>
        /// The temperature at which the material freezes (0-1000).
        /// </summary>
        public short FreezingTemperature;

        /// <summary>
        /// The material type that this pixel transforms into when it freezes.
        /// </summary>
        public MaterialType FrozenMaterial;
    }

    /// <summary>
    /// Catalogs all materials that have the FREEZABLE flag and their freezing data.
    /// </summary>
    public static class FreezableCatalog
    {
        /// <summary>
        /// Filled once in the static constructor and only read afterwards.
        /// </summary>
        private static readonly Dictionary<MaterialType, FreezableProperties> _data;

        static FreezableCatalog()
        {
            _data = new Dictionary<MaterialType, FreezableProperties>
            {
                { MaterialType.WATER, new FreezableProperties { FreezingTemperature = 0, FrozenMaterial = MaterialType.ICE } },
                { MaterialType.BLOOD, new FreezableProperties { FreezingTemperature = 0, FrozenMaterial = MaterialType.RED_SLIME_ICE } },
                { MaterialType.LAVA, new FreezableProperties { FreezingTemperature = 800, FrozenMaterial = MaterialType.ROCK } },
            };
        }

        /// <summary>
        /// A material missing from the table gets default: FreezingTemperature 0, the same value
        /// used by WATER and BLOOD. Check that the material has an entry before comparing
        /// temperatures.
        /// </summary>
        public static FreezableProperties GetProperties(MaterialType material)
        {
            if (_data.TryGetValue(material, out var props)) return props;
            return default;
        }
    }
}
