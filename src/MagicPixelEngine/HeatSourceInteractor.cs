/*
 * Pushes heat from a hot pixel into one random neighbour among the eight surrounding cells. It
 * then applies at most one state change the temperatures allow: quenching or evaporating against a
 * liquid, ignition, evaporation or melting. Afterwards a freezable source at or below its freezing
 * point mutates, and the source cell is tracked as changed.
 */
using System;
using Godot;

namespace MagicPixelEngine;

public static class HeatSourceInteractor
{
	private const int HEAT_TRANSFER_DIVISOR = 8;
	/// <summary>
	/// Number of random neighbour picks per call; with more than one, picks may repeat a direction.
	/// </summary>
	private const int RANDOM_NEIGHBORS_TO_CHECK = 1;
	private const PixelFlags HEAT_IMMUNE_FLAGS = PixelFlags.IsGas | PixelFlags.IsFire | PixelFlags.IsHeatSource;

	private static readonly Random _random = new();
	private static readonly (int dx, int dy)[] _neighborDirections =
	{
			(0, 1), (0, -1), (1, 0), (-1, 0),
			(1, 1), (1, -1), (-1, 1), (-1, -1)
	};

	public static void Execute(MagicPixel heatSource, SlidingBuffer buffer, int x, int y)
	{
		for (int i = 0; i < RANDOM_NEIGHBORS_TO_CHECK; i++)
		{
			var (dx, dy) = _neighborDirections[_random.Next(_neighborDirections.Length)];
			int nx = x + dx, ny = y + dy;

			var target = TryGetTargetPixel(buffer, nx, ny);
			if (target == null)
				continue;
				
			

			// Encontrou um alvo válido, processa a interação.
			InteractWithNeighbor(heatSource, x, y, target, buffer, nx, ny);
			
			// Case 1 of ApplyStateChangeFromHeat runs DestroyAction on the source; once it carries
			// IsDestroyed, the freeze check and change tracking are skipped.
			if (heatSource.HasFlag(PixelFlags.IsDestroyed))
			{
				return;
			}
		}



		if (heatSource.HasFlag(PixelFlags.IsFreezable))
		{

			
			var freezeProps = FreezableCatalog.GetProperties(heatSource.Data.Material);
					
			if(heatSource.Data.Temperature <= freezeProps.FreezingTemperature)
					{
						new MutateAction(heatSource, buffer, x, y, 
							freezeProps.FrozenMaterial).Execute();
						
					}
		}
		
		buffer.TrackPixelChange(x, y);


	}

	private static MagicPixel TryGetTargetPixel(SlidingBuffer buffer, int nx, int ny)
	{
		if (!SimulationManager.InBounds(nx, ny))
		{
			return null;
		}

		var cell = buffer.At(nx, ny);
		if (cell.IsEmpty)
		{
			return null;
		}

		// Itera pela cadeia de pixels para encontrar o primeiro sólido/líquido.
		for (var node = cell.Pixel; node != null; node = node.Child)
		{
			// Nodes matching the immune mask are stepped over, so heat can reach a pixel further
			// down the chain; a chain made only of such nodes yields null.
			if (!node.HasFlag(HEAT_IMMUNE_FLAGS))
			{
				return node;
			}
		}

		return null;
	}

	private static void InteractWithNeighbor(MagicPixel heatSource, int x, int y, MagicPixel neighbor, SlidingBuffer buffer, int nx, int ny)
	{
		// Primeiro, a transferência de calor.
		TransferHeat(heatSource, neighbor);

		// Depois, a verificação de mudança de estado.
		ApplyStateChangeFromHeat(heatSource, x, y, neighbor, buffer, nx, ny);
	}

	private static void TransferHeat(MagicPixel heatSource, MagicPixel neighbor)
	{
		// Heat flows only from hotter to colder, and the amount is diff / 8 + 1: a diff of 20
		// moves 3, and a diff of 5 still moves 1.
		int tempDiff = heatSource.Data.Temperature - neighbor.Data.Temperature;
		if (tempDiff <= 0) return;

		// Garante uma transferência mínima de 1 para evitar que o calor pare de fluir.
		int amount = tempDiff / HEAT_TRANSFER_DIVISOR + 1;
		heatSource.Data.Temperature -= (short)amount;
		neighbor.Data.Temperature += (short)amount;
	}

	/// <summary>
	/// Cases are checked in order and only the first match runs, so in one call a neighbour is
	/// never both ignited and evaporated or melted.
	/// </summary>
	private static void ApplyStateChangeFromHeat(MagicPixel heatSource, int x, int y, MagicPixel neighbor, SlidingBuffer buffer, int nx, int ny)
	{
		// Caso 1: Fogo derretendo ou evaporando
		if (heatSource.HasFlag(PixelFlags.IsFire)
			&& neighbor.HasFlag(PixelFlags.IsLiquid | PixelFlags.IsEvaporable))
		{
			var material = neighbor.Data.Material;
			short temp = EvaporableCatalog.GetEvaporationTemperature(material);
			MaterialType gasResult = EvaporableCatalog.GetEvaporatedMaterial(material);

			// With a real gas result, a temperature other than short.MaxValue and enough heat, the
			// fire spends the evaporation temperature to turn the neighbour into gas; otherwise
			// the neighbour absorbs all of the fire's temperature and the fire is destroyed.
			if (gasResult != MaterialType.BLANK
				&& temp != short.MaxValue
				&& heatSource.Data.Temperature >= temp)
			{
				heatSource.Data.Temperature -= temp;
				new MutateAction(neighbor, buffer, nx, ny, gasResult).Execute();
			}
			else
			{
				neighbor.Data.Temperature += heatSource.Data.Temperature;
				new DestroyAction(buffer, x, y, heatSource).Execute();
			}
		}
		// Caso 2: Combustão
		// Verifica se o vizinho é COMBUSTÍVEL e ATINGIU a temperatura de ignição
		else if (neighbor.HasFlag(PixelFlags.IsFlammable)
				 && neighbor.Data.Temperature >= FlammableCatalog.GetIgnitionTemperature(neighbor.Data.Material))
		{
			// Fogo propaga o próprio material; outras fontes de calor geram FIRE.
			var newFlame = MagicPixelFactory.Make(
				heatSource.HasFlag(PixelFlags.IsFire) ? heatSource.Data.Material : MaterialType.FIRE);
			
			// The flame is placed at the neighbour's cell through PixelPlacer; the neighbour
			// itself is not mutated.
			PixelPlacer.TryPlace(newFlame, buffer, nx, ny);
		}
		// Caso 3: Evaporação
		else if (neighbor.HasFlag(PixelFlags.IsEvaporable)
				&& neighbor.Data.Temperature >= EvaporableCatalog.GetEvaporationTemperature(neighbor.Data.Material))
		{
			MaterialType gasResult = EvaporableCatalog.GetEvaporatedMaterial(neighbor.Data.Material);
			new MutateAction(neighbor, buffer, nx, ny, gasResult).Execute();
		}
		// Caso 4: Fusão
		else if (neighbor.HasFlag(PixelFlags.IsMeltable)
			&& neighbor.Data.Temperature >= MeltableCatalog.GetMeltingPoint(neighbor.Data.Material))
		{
			// Muta o vizinho para o material derretido.
			MaterialType meltedMaterial = MeltableCatalog.GetMeltedMaterial(neighbor.Data.Material);
			new MutateAction(neighbor, buffer, nx, ny, meltedMaterial).Execute();
		}
	}
}
