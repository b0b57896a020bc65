namespace MagicPixelEngine;

/// <summary>
/// Cold-source logic: pulls heat from the four orthogonal neighbours and freezes those that drop
/// low enough.
/// </summary>
public static class FreezingInteractor
{
	// Fator de transferência: quanto menor, mais rápido esfria os vizinhos.
	private const int COLD_TRANSFER_DIVISOR = 8;

    public static void Execute(
    MagicPixel freezingPixel,
    SlidingBuffer buffer,
    int x, int y)
	{
    // 1) Auto‐derretimento se já estiver quente demais
    var meltable = MeltableCatalog.GetProperties(freezingPixel.Data.Material);
    // The pixel melts itself first and skips neighbours once its temperature exceeds the melting
    // point.
    if (meltable.MeltedMaterial != MaterialType.BLANK &&
        freezingPixel.Data.Temperature > meltable.MeltingPoint)
    {
        new MutateAction(freezingPixel, buffer, x, y, meltable.MeltedMaterial).Execute();
        return;
    }

		var neighborOffsets = new[]
		{
			(-1, 0), // esquerda
			(1, 0),  // direita
			(0, -1), // cima
			(0, 1)   // baixo
		};

		foreach (var (dx, dy) in neighborOffsets)
		{
			int nx = x + dx;
			int ny = y + dy;

			// 1) garante que está dentro dos limites
			if (!SimulationManager.InBounds(nx, ny)) continue;

			// 2) garante que não é vazio
			var cell = buffer.At(nx, ny);
			if (cell.IsEmpty) continue;

			MagicPixel target = cell.Pixel;
			if (target == null) continue;

			// Transfere apenas se a diferença de temperatura for positiva (vizinho mais quente)
			int diff = target.Data.Temperature - freezingPixel.Data.Temperature;
			// Heat only flows from a warmer neighbour into this pixel, never outward.
			if (diff > 0)
			{
				// Calcula quanto de temperatura será repassado
				// (mínimo de 1 para garantir que sempre haja alguma transferência se diff > 0)
				int transfer = diff / COLD_TRANSFER_DIVISOR;
				if (transfer < 1) transfer = 1;

				// Subtrai do vizinho e soma ao freezingPixel
				target.Data.Temperature -= (short)transfer;
				freezingPixel.Data.Temperature += (short)transfer;
			}

			// 3) congelamento condicional (se vizinho é freezable)
			if ((target.Data.Flags & (ushort)PixelFlags.IsFreezable) != 0)
			{
				var freeze = FreezableCatalog.GetProperties(target.Data.Material);
				if (freeze.FrozenMaterial != MaterialType.BLANK && target.Data.Temperature <= freeze.FreezingTemperature )
				{
					new MutateAction(target, buffer, nx, ny, freeze.FrozenMaterial)
						.Execute();
					
				}
			}
		}
	}
}
