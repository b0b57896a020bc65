using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MagicPixelEngine
{
    /// <summary>
    /// A pre-calculated lookup table defining the results of all possible pixel interactions.
    /// This is a static, unordered LUT meaning [A,B] and [B,A] have the same result.
    /// </summary>
    public static class BlendLUT
    {
        // The table stores the resulting MaterialType.
        // It is indexed as _table[materialA][materialB].
        private static readonly MaterialType?[,] _table;

        static BlendLUT()
        {
            // Allocate the table based on the number of materials defined.
            MaterialType[] materialTypes = (MaterialType[])Enum.GetValues(typeof(MaterialType));
            if (materialTypes.Length == 0) // Silent handling in a game engine means avoiding logging
            {
                _table = new MaterialType?[0, 0];
                return;
            }
            // The size is the highest enum value plus 1; a value above 255 would not fit in the
            // byte cast.
            int maxId = materialTypes.Cast<byte>().Max() + 1;
            _table = new MaterialType?[maxId, maxId];

            //--- THIS IS THE FACTORY ---
            // Define all interaction recipes here.
            var allReactions = DefineInteractions();

            // Apply the defined recipes to the table.
            foreach (var (materialA, materialB, result) in allReactions)
            {
                // Both orders are written, so swapping the arguments gives the same result. A
                // later recipe for the same pair overwrites an earlier one.
                _table[(byte)materialA, (byte)materialB] = result;
                _table[(byte)materialB, (byte)materialA] = result; // Ensure the reaction is symmetric.
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static MaterialType? Resolve(MaterialType materialA, MaterialType materialB)
        {
            // null means the pair does not blend; BlendAction then stops.
            return _table[(byte)materialA, (byte)materialB];
        }

        /// <summary>
        /// Defines a list of all material interactions and their outcomes.
        /// ORDER IS IMPORTANT: If the same combination appears more than once, the later entry overwrites the earlier one.
        /// </summary>
        private static List<(MaterialType materialA, MaterialType materialB, MaterialType result)> DefineInteractions()
        {
            return new List<(MaterialType materialA, MaterialType materialB, MaterialType result)>
            {
                // Blood and Water blend into a single material.
                (MaterialType.BLOOD, MaterialType.WATER, MaterialType.ALCOHOL),
            };
        }
    }
}
