// Stand-in for the Godot 4 C# API's tile maps: TileMapLayer (cells set by the host when it builds a
// level, read back by source id and atlas coordinates), TileSet (tile size, sources by id),
// TileSetSource and TileSetAtlasSource (texture and the region of each tile in it).
using System;
using System.Collections.Generic;

namespace Godot
{
	public partial class TileMapLayer : Node2D
	{
		private readonly Dictionary<Vector2I, (int SourceId, Vector2I AtlasCoords)> _cells = new();

		public TileSet TileSet { get; set; }

		// A source id of -1 or atlas coordinates of (-1, -1) erase the cell, as in Godot.
		public void SetCell(Vector2I coords, int sourceId = -1, Vector2I? atlasCoords = null, int alternativeTile = 0)
		{
			Vector2I atlas = atlasCoords ?? new Vector2I(-1, -1);
			if (sourceId == -1 || atlas == new Vector2I(-1, -1))
				_cells.Remove(coords);
			else
				_cells[coords] = (sourceId, atlas);
		}

		public int GetCellSourceId(Vector2I coords) =>
			_cells.TryGetValue(coords, out var cell) ? cell.SourceId : -1;

		public Vector2I GetCellAtlasCoords(Vector2I coords) =>
			_cells.TryGetValue(coords, out var cell) ? cell.AtlasCoords : new Vector2I(-1, -1);

		// The smallest rectangle holding every used cell; empty when there are none.
		public Rect2I GetUsedRect()
		{
			if (_cells.Count == 0)
				return new Rect2I(0, 0, 0, 0);
			int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
			foreach (Vector2I c in _cells.Keys)
			{
				minX = Math.Min(minX, c.X);
				minY = Math.Min(minY, c.Y);
				maxX = Math.Max(maxX, c.X);
				maxY = Math.Max(maxY, c.Y);
			}
			return new Rect2I(minX, minY, maxX - minX + 1, maxY - minY + 1);
		}
	}

	public partial class TileSet : Resource
	{
		private readonly SortedDictionary<int, TileSetSource> _sources = new();

		public Vector2I TileSize { get; set; } = new Vector2I(16, 16);

		public TileSetSource GetSource(int sourceId) =>
			_sources.TryGetValue(sourceId, out TileSetSource source) ? source : null;

		// Without an id, the source takes the next free id after the highest one.
		public int AddSource(TileSetSource source, int atlasSourceIdOverride = -1)
		{
			int id = atlasSourceIdOverride;
			if (id < 0)
			{
				id = 0;
				foreach (int used in _sources.Keys)
					id = Math.Max(id, used + 1);
			}
			_sources[id] = source;
			return id;
		}
	}

	public partial class TileSetSource : Resource
	{
		internal TileSetSource() { }
	}

	public partial class TileSetAtlasSource : TileSetSource
	{
		public Texture2D Texture { get; set; }
		public Vector2I TextureRegionSize { get; set; } = new Vector2I(16, 16);

		// The atlas is a grid of TextureRegionSize cells; a tile's region is its cell.
		public Rect2I GetTileTextureRegion(Vector2I atlasCoords, int frame = 0) =>
			new Rect2I(
				new Vector2I(atlasCoords.X * TextureRegionSize.X, atlasCoords.Y * TextureRegionSize.Y),
				TextureRegionSize);
	}
}
