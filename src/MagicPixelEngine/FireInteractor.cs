/*
 * Runs one step for a fire pixel. A fire whose child is flammable burns that fuel, heating itself,
 * wearing the fuel down and sometimes leaving residue or smoke. A fire without such fuel gets a
 * short expiration and slowly darkens. Then it may emit a flame and always passes to
 * HeatSourceInteractor to heat one random neighbour.
 */
using Godot;

namespace MagicPixelEngine;

public static class FireInteractor
{
	/// <summary>
	/// Tick ranges for expirations, passed to GD.RandRange whose integer form includes both ends,
	/// so a fuel-less fire lives 2 to 4 ticks.
	/// </summary>
	private const int FIRE_LIFETIME_MIN = 2;
	private const int FIRE_LIFETIME_MAX = 4;
	private const int FLAME_LIFETIME_MIN = 15;
	private const int FLAME_LIFETIME_MAX = 45;
	private const int SMOKE_LIFETIME_MIN = 60;
	private const int SMOKE_LIFETIME_MAX = 360;
	

	public static void ExecuteForFire(MagicPixel firePixel, SlidingBuffer buffer, int x, int y)
	{
		if (firePixel.Child != null && firePixel.Child.HasFlag(PixelFlags.IsFlammable))
		{
			HandleFuelConsumption(firePixel, buffer, x, y);
		}
		else
		{
			// Queima reduzida no ar: curto TTL + leve escurecimento
			if (firePixel.Data.Ttl == 0)
			{
				// Only a fire whose Ttl is 0 gets a new 2 to 4 tick expiration here, and
				// HandleFuelConsumption sets Ttl back to 0 while fuel remains.
				LifetimeManager.Instance
					.ScheduleExpiration(firePixel, x, y, (uint)GD.RandRange(FIRE_LIFETIME_MIN, FIRE_LIFETIME_MAX));
			}

			firePixel.Data.Color = firePixel.Data.Color.Darkened(0.0010f);
		}
		
		TrySpreadFlame(firePixel, buffer, x, y);

		HeatSourceInteractor.Execute(firePixel, buffer, x, y);
		

	}

	private static void HandleFuelConsumption(
		MagicPixel firePixel,
		SlidingBuffer buffer,
		int x,
		int y)
	{
		var fuel = firePixel.Child;
		var fuelMaterial = fuel.Data.Material;
		var props = FlammableCatalog.GetProperties(fuelMaterial);

		// 1) Checagem de temperatura mínima
		if (firePixel.Data.Temperature < props.IgnitionTemperature)
		{
			// A fire colder than its fuel's ignition temperature is removed without consuming
			// anything.
			new DestroyAction(buffer, x, y, firePixel).Execute();
			return;
		}

		// 2) Consome de acordo com a chance
		if (GD.Randf() < props.ConsumeChance)
		{
			fuel.Data.Health -= props.Damage;
			firePixel.Data.Temperature += props.HeatReleased;
			fuel.Data.Color = fuel.Data.Color.Darkened(0.01f);
			
			// Haptic intensity scales with the heat released and is clamped: HeatReleased 300
			// gives 0.9, while 100 gives 0.3, which is raised to 0.5.
			var intensity = ((float)props.HeatReleased) * 0.003f;

			intensity = Mathf.Clamp(intensity, 0.5f, 1.3f);
			
			HapticsEventBus.ReportFireFuel(intensity, 140);
		}
		
		var flameProps = FlamePropertiesRegistry.Get(firePixel.Data.Material);
		var baseColor = flameProps.Palette[0];
		var endColor = flameProps.Palette[flameProps.Palette.Count - 1];
		
		// Picks a random colour between the first and last palette entries and moves the fire's
		// colour 40% toward it.
		var randomColor = baseColor.Lerp(endColor, GD.Randf());
		firePixel.Data.Color = firePixel.Data.Color.Lerp(randomColor, 0.4f);

		// 3) Se o combustível foi totalmente consumido, troca pelo resíduo
		if (fuel.Data.Health <= 0)
		{
			// FlammableCatalog.GetBurnResidue(...) devolve o MaterialType do resíduo
			var residue = FlammableCatalog.GetBurnResidue(fuelMaterial);
			// A spent fuel becomes its residue only one time in five, and a BLANK residue is
			// skipped.
			if (residue != MaterialType.BLANK && GD.Randf() < 0.2f)
			{
				new MutateAction(fuel, buffer, x, y, residue).Execute();
			}
		}
		else // 4) Senão, pode gerar fumaça
		{
			// Reseta o TTL do fogo
			firePixel.Data.Ttl = 0;
			
			// Tenta gerar fumaça
			if (GD.Randf() < props.SmokeChance)
			{
				var newColor = fuel.Data.Color.Lightened(0.4f);
				TryCreateSmoke(buffer, x, y, newColor);
			}
		}
	}

	private static void TryCreateSmoke(SlidingBuffer buffer, int x, int y, Color color)
	{
		var smoke = MagicPixelFactory.Make(MaterialType.SMOKE);
		smoke.Data.Color = color;
		LifetimeManager.Instance
			.ScheduleExpiration(smoke, x, y, (uint)GD.RandRange(SMOKE_LIFETIME_MIN, SMOKE_LIFETIME_MAX));
		PixelPlacer.TryPlace(smoke, buffer, x, y);
	}
	
	private static void TrySpreadFlame(MagicPixel fireSource, SlidingBuffer buffer, int x, int y)
	{
		// RandRange(1, 3) includes both ends, so a flame is emitted on about one step in three.
		if (GD.RandRange(1, 3) != 1) return;
		
		var flame = MagicPixelFactory.Make(MaterialType.GAS);
		flame.Data.Color = fireSource.Data.Color;
		flame.Data.Temperature = fireSource.Data.Temperature;
		LifetimeManager.Instance
			.ScheduleExpiration(flame, x, y,
				(uint)GD.RandRange(FLAME_LIFETIME_MIN, FLAME_LIFETIME_MAX));
		PixelPlacer.TryPlace(flame, buffer, x, y);
	}
}
