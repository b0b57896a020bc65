/*
 * Maps each MaterialType to one shared resolver instance, built once in the static constructor,
 * and hands that resolver out on lookup. Materials with no entry fall back to a
 * DefaultStaticResolver, which answers None to every pair.
 */
using System.Collections.Generic;

namespace MagicPixelEngine;

public static class ResolverProvider
{
	static readonly Dictionary<MaterialType, IInteractionResolver> _map;
	static readonly IInteractionResolver _fallback;

	static ResolverProvider()
	{
		// instâncias únicas
		_fallback = new DefaultStaticResolver();

		// Register overwrites existing keys, so order decides the winner: FIRE, BLUE_FIRE and
		// RED_FIRE, first given the gas resolver, end up with FireResolver.
		_map = new Dictionary<MaterialType, IInteractionResolver>(64);

		var gasResolver    = new DefaultGasResolver();
		var liquidResolver = new DefaultLiquidResolver();
		var solidResolver  = new DefaultSolidResolver();
		var staticResolver = new DefaultStaticResolver();
		var spriteResolver = new DefaultSpritePixelResolver();
		var platformResolver  = new PlatformResolver();
		var fireResolver   = new FireResolver();
		var acidLiquidResolver   = new AcidLiquidResolver();
		var acidGasResolver   = new AcidGasResolver();

		// gás
		Register(gasResolver,
			MaterialType.GAS, MaterialType.STEAM, MaterialType.BLOOD_STEAM, MaterialType.SMOKE,
			MaterialType.FIRE, MaterialType.BLUE_FIRE, MaterialType.RED_FIRE);
		
		// gas ácido
		Register(acidGasResolver,
			MaterialType.ACID_STEAM);

		// líquidos
		Register(liquidResolver,
			MaterialType.LIQUID, MaterialType.WATER,
			MaterialType.BLOOD, MaterialType.BLOOD_WATER,
			MaterialType.OIL, MaterialType.LAVA);
		    
		// líquido ácido
		Register(acidLiquidResolver,
			MaterialType.ACID
		    );

		// sólidos
		Register(solidResolver,
			MaterialType.SAND, MaterialType.ASH, MaterialType.SNOW);

		Register(staticResolver,
			MaterialType.STATIC, MaterialType.SOLID, MaterialType.ROCK, MaterialType.ICE, MaterialType.RED_SLIME_ICE,
			MaterialType.WOOD, MaterialType.DECORATIVE, MaterialType.DIRTY, MaterialType.EXPLOSION, MaterialType.METAL);
		
		// These materials use DefaultSpritePixelResolver, which joins two sprite pixels only when
		// they share a non-zero GroupId, ordered by StackingOrder.
		Register(spriteResolver,
			MaterialType.BONE, MaterialType.FABRIC, MaterialType.FLESH, MaterialType.COSMETIC, MaterialType.HARDWOOD);

		// fogo
		Register(fireResolver,
			MaterialType.FIRE, MaterialType.BLUE_FIRE, MaterialType.RED_FIRE
		);
				
		Register(platformResolver,
			MaterialType.PLATFORM
		);
	}

	/// <summary>
	/// Unregistered materials get the fallback instead of null, so callers always receive a
	/// resolver.
	/// </summary>
	public static IInteractionResolver GetResolver(MaterialType material)
	{
		return _map.TryGetValue(material, out var res) ? res : _fallback;
	}

	private static void Register(IInteractionResolver resolver, params MaterialType[] materials)
	{
		foreach (var m in materials)
			_map[m] = resolver;
	}
}
