/*
 * Builds MagicPixel instances per MaterialType from a MaterialDatabase: Initialize registers one
 * closure per blueprint, and Make invokes it for a fresh pixel. Each pixel gets data filled from
 * its blueprint, a colour from level overrides, a flame palette or the blueprint, shared behaviour
 * objects chosen by its flags, an optional contact interaction chosen by material, and a scheduled
 * expiration when the blueprint gives a lifetime. Level colour overrides are read at creation
 * time, so they affect only pixels made after they are set.
 */
using System;
using System.Collections.Generic;
using Godot;


namespace MagicPixelEngine;

public static class MagicPixelFactory
{
	private static readonly Dictionary<MaterialType, Func<MagicPixel>> _map = new();
	/// <summary>
	/// These behaviour and interaction objects are single instances shared by every pixel that
	/// receives them.
	/// </summary>
	private static readonly SolidBehavior _solidBehavior = new();
	private static readonly LiquidBehavior _liquidBehavior = new();
	private static readonly GasBehavior _gasBehavior = new();
	private static readonly FireBehavior _fireBehavior = new();
	private static readonly HeatSourceBehavior _heatSourceBehavior = new();
	private static readonly ColdSourceBehavior _coldSourceBehavior = new();
	private static readonly StaticBehavior _staticBehavior = new();
	private static readonly LavaOnSolidInteraction _lavaInteraction = new();
	private static readonly LiquidOnSolidInteraction _waterInteraction = new();
	private static readonly AcidInteraction _acidInteraction = new();
	/// <summary>
	/// Each key is tested against the blueprint's flags, so a pixel with several of these flags
	/// gets one behaviour per matching flag.
	/// </summary>
	private static readonly Dictionary<PixelFlags, IPixelBehavior> _behaviorMap = new()
	{
		{ PixelFlags.IsSolid, _solidBehavior },
		{ PixelFlags.IsLiquid, _liquidBehavior },
		{ PixelFlags.IsGas, _gasBehavior },
		{ PixelFlags.IsFire, _fireBehavior },
		{ PixelFlags.IsHeatSource, _heatSourceBehavior },
		{ PixelFlags.IsColdSource, _coldSourceBehavior },
		{ PixelFlags.IsStatic, _staticBehavior }
	};
	/// <summary>
	/// ACID and ACID_STEAM share one AcidInteraction; other materials get no ContactInteraction set
	/// here.
	/// </summary>
	private static readonly Dictionary<MaterialType, IPixelInteraction> _interactionMap = new()
	{
		{ MaterialType.LAVA, _lavaInteraction },
		{ MaterialType.WATER, _waterInteraction },
		{ MaterialType.ACID, _acidInteraction },
		{ MaterialType.ACID_STEAM, _acidInteraction }
	};
	
	public static bool IsInitialized { get; private set; } = false;
    public static MaterialDatabase Database { get; private set; } // Guarda a referência do banco para consultas

	private static Godot.Collections.Dictionary<MaterialType, Color> _currentLevelOverrides;
	
	public static IEnumerable<MaterialType> AvailableMaterials => _map.Keys;
	
	public static void Initialize(MaterialDatabase database)
	{
		if (IsInitialized)
		{
			GD.PrintRich("[color=yellow]Aviso: MagicPixelFactory já foi inicializada. Ignorando chamada.[/color]");
			return;
		}

		Database = database; // Armazena o banco para uso futuro (ex: para qualquer subsistema que precise das definições)

		// An empty or missing material list returns without setting IsInitialized, so a later call
		// can still initialise; Database keeps the reference either way.
		if (Database.Materials == null || Database.Materials.Count == 0)
		{
			GD.PushWarning("O MaterialDatabase fornecido está vazio. Nenhum material será carregado.");
			return;
		}

		foreach (var entry in Database.Materials)
		{
			var blueprint = entry.Value;
			if (blueprint == null)
			{
				GD.PushWarning($"Encontrada uma entrada nula no MaterialDatabase para a chave '{entry.Key}'.");
				continue;
			}

			// Each closure captures its own blueprint, so Make runs CreatePixelFromBlueprint anew
			// for every pixel; two blueprints with the same MaterialType leave the later one
			// registered.
			Register(blueprint.MaterialType, () => CreatePixelFromBlueprint(blueprint));
		}

		IsInitialized = true;
		GD.Print($"MagicPixelFactory inicializada com {Database.Materials.Count} materiais.");
	}
	
	public static void SetLevelColorOverrides(Godot.Collections.Dictionary<MaterialType, Color> overrides)
	{
		_currentLevelOverrides = overrides;
		GD.Print($"Overrides de cor do nível definidos. {_currentLevelOverrides?.Count ?? 0} overrides carregados.");
	}

	public static void ClearLevelColorOverrides()
	{
		_currentLevelOverrides = null;
	}

	public static void Register(MaterialType mat, Func<MagicPixel> factoryFunc)
	{
		if (_map.ContainsKey(mat))
		{
			GD.PrintRich($"[color=yellow]Aviso: Sobrescrevendo a fábrica para o material {mat}.[/color]");
		}
		_map[mat] = factoryFunc;
	}

	public static MagicPixel Make(MaterialType mat)
	{
		if (_map.TryGetValue(mat, out var factory))
		{
			return factory();
		}

		GD.PrintErr($"Nenhuma fábrica registrada para {mat}. Verifique se o MaterialDatabase foi configurado corretamente e inclui este material.");
		// An unknown material logs an error and yields null rather than a pixel.
		return null;
	}

	
	private static MagicPixel CreatePixelFromBlueprint(MaterialBlueprint blueprint)
{
	uint lifetime = 0;
	// Lifetime is random when max exceeds min, else LifetimeMin if positive, else 0, which
	// schedules no expiration; min 10 and max 10 give a fixed 10.
	if (blueprint.LifetimeMax > blueprint.LifetimeMin)
		lifetime = (uint)GD.RandRange(blueprint.LifetimeMin, blueprint.LifetimeMax);
	else if (blueprint.LifetimeMin > 0)
		lifetime = blueprint.LifetimeMin;

	var pixel = new MagicPixel();

	// 1) monta MagicData
	var data = new MagicData
	{
		Material = blueprint.MaterialType,
		Density = blueprint.Density,
		StateParam = blueprint.StateParam,
		Health = blueprint.Health,
		Damage = blueprint.Damage,
		Temperature = blueprint.Temperature,
		PropagateToChildren = blueprint.PropagateToChildren,
		Ttl = 0,
		ScheduleId = 0
	};

	// 2) flags
	var flags = blueprint.Flags;
	data.Flags = (uint)flags;

	// 3) cor + fogo, se precisar
	Color finalColor;
	// Colour precedence: a level override for the material, then a random blend between the first
	// and last flame palette colours for fire, then the blueprint colour.
	if (_currentLevelOverrides != null &&
		_currentLevelOverrides.TryGetValue(blueprint.MaterialType, out finalColor))
	{
		data.Color = finalColor;
	}
	else if (flags.HasFlag(PixelFlags.IsFire))
	{
		var flameProps = FlamePropertiesRegistry.Get(blueprint.MaterialType);
		var baseC = flameProps.Palette[0];
		var endC  = flameProps.Palette[flameProps.Palette.Count - 1];
		data.Color = baseC.Lerp(endC, GD.Randf());
	}
	else
	{
		data.Color = blueprint.Color;
	}

	// 4) anexa behaviors
	foreach (var kv in _behaviorMap)
	{
		if (flags.HasFlag(kv.Key))
		{
			pixel.Behaviors.Add(kv.Value);
		}
	}

	// 5) contato com o mundo
	if (_interactionMap.TryGetValue(blueprint.MaterialType, out var interaction))
		pixel.ContactInteraction = interaction;

	// 6) enfim settamos o Data
	pixel.Data = data;

	// 7) agenda expiração oculta
	if (lifetime > 0)
	{
		// The new pixel is not yet in any buffer, so its expiration is scheduled with -1, -1 as
		// the position.
		LifetimeManager.Instance
			.ScheduleExpiration(pixel, -1, -1, lifetime);
	}

	return pixel;
}

	
}
