using System;
using System.Linq;
using MagicPixelEngine;
using Godot;
using System.Runtime.CompilerServices;

namespace MagicPixelEngine
{
    /// <summary>
    /// LUT. It returns the type of action to be performed between two materials.
    /// The engine crystallizes and uses only deterministic interaction cases without any math.
    /// </summary>
    public static class ActionLUT
    {
        /// <summary>
        /// Indexed [movingId, targetId], with material byte values as the indices.
        /// </summary>
        private static readonly ActionType[,] _table;
        private static readonly bool[] _isDynamicType;

        // Each material type has a jump table pointing to the required resolver.
        private static readonly IInteractionResolver[] _resolvers;

        static ActionLUT()
        {
            // Static constructor: every material pair is resolved once, using sample pixels, at
            // type initialization.
            var allMaterialTypes = MagicPixelFactory.AvailableMaterials.ToList();
            if (allMaterialTypes.Count == 0)
            {
                GD.PrintRich("[color=orange]ActionLUT Warning: No available materials found. LUT will be empty.[/color]");
                _table = new ActionType[0, 0];
                _isDynamicType = Array.Empty<bool>();
                _resolvers = Array.Empty<IInteractionResolver>();
                return;
            }

            // The size is the highest id plus 1, not the number of materials, so material values
            // with gaps still index safely.
            int maxId = allMaterialTypes.Cast<byte>().Max() + 1;

            _table = new ActionType[maxId, maxId];
            _isDynamicType = new bool[maxId];
            _resolvers = new IInteractionResolver[maxId];

            // Cache a representative instance for each type to resolve interactions.
            MagicPixel[] representatives = new MagicPixel[maxId];

            // Determine the resolver type capabilities of all cached types and cache reference pixels.
            foreach (var materialType in allMaterialTypes)
            {
                byte id = (byte)materialType;
                // Only materials whose resolver is one of these two types are marked dynamic.
                IInteractionResolver resolver = ResolverProvider.GetResolver(materialType);
                _resolvers[id] = resolver;

                // If the type resolver is one of the dynamic ones, brand it as suspicious.
                if (resolver is DefaultSpritePixelResolver || resolver is PlatformResolver)
                {
                    _isDynamicType[id] = true;
                }

                // Create a representative of the current type (except the blank one) to map the LUT table.
                if (materialType != MaterialType.EMPTY)
                {
                    representatives[id] = MagicPixelFactory.Make(materialType);
                }
            }

            // Build Table: Fully map only solid/liquid/etc. types while leaving entity-based types blank.           
            foreach (var movingType in allMaterialTypes)
            {
                byte movingId = (byte)movingType;

                foreach (var targetType in allMaterialTypes)
                {
                    byte targetId = (byte)targetType;

                    // If it interacts with empty space, it will be skipped and left blank (None).
                    if (movingType == MaterialType.EMPTY || targetType == MaterialType.EMPTY) continue;

                    // If both types are dynamic, then skip it to use the fallback resolve method at runtime.
                    if (_isDynamicType[movingId] && _isDynamicType[targetId]) continue;

                    // Representative instances per type and precompute the table.
                    MagicPixel movingRepresentative = representatives[movingId];
                    MagicPixel targetRepresentative = representatives[targetId];

                    // Pairs involving EMPTY are left at the default. The moving material's
                    // resolver decides, so [a,b] and [b,a] may differ.
                    _table[movingId, targetId] = _resolvers[movingId].Resolve(movingRepresentative, targetRepresentative);
                }
            }
        }

        /// <summary>
        /// Determines the required realworld interaction between the walking object and target pixel using a hybrid lookup.
        /// </summary>
        /// <param name="movingPixel">The source/acting pixel.</param>
        /// <param name="targetPixel">The target/receiving pixel.</param>
        /// <returns>The ActionType to be performed by the kinetic system.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ActionType Resolve(MagicPixel movingPixel, MagicPixel targetPixel)
        {
            // No bounds check: a material with no table entry throws IndexOutOfRange.
            byte movingId = (byte)movingPixel.Data.Material;
            byte targetId = (byte)targetPixel.Data.Material;

            // Fast path: the interaction involves at least one standard static pixel.
            if (!_isDynamicType[movingId] || !_isDynamicType[targetId])
            {
                return _table[movingId, targetId];
            }

            // Slow pipeline (dynamics interacting with each other):
            return _resolvers[movingId].Resolve(movingPixel, targetPixel);
        }
    }
}
