namespace MagicPixelEngine
{
    public struct MeltableProperties
    {
        /// <summary>
        /// Same short type as pixel Temperature, so comparisons need no conversion.
        /// </summary>
        public short MeltingPoint;
        public MaterialType MeltedMaterial;
    }

    public struct FreezableProperties
    {
        public short FreezingTemperature;
        public MaterialType FrozenMaterial;
    }

    public struct EvaporableProperties
    {
        public short EvaporationTemperature;
        public MaterialType EvaporatedMaterial;
    }

    public struct FlammableProperties
    {
        public short IgnitionTemperature;
        public short HeatReleased;
        public short Damage;
        /// <summary>
        /// The Chance fields are probabilities, read as values from 0 to 1.
        /// </summary>
        public float ConsumeChance;
        public float SmokeChance;
        public float FlameChance;       
        public MaterialType BurnResidue;
    }
}
