// Stand-in for the Godot 4 C# API's CanvasItem: visibility, modulate, z-order, material and texture
// filter as plain state; the Draw* calls keep no pixels (drawing is a renderer's work);
// GetCanvasTransform is the viewport's canvas transform.
using System;

namespace Godot
{
	public partial class CanvasItem : Node
	{
		public enum TextureFilterEnum
		{
			ParentNode,
			Nearest
		}

		internal CanvasItem() { }

		public bool Visible { get; set; } = true;
		public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
		public int ZIndex { get; set; }
		public bool ZAsRelative { get; set; } = true;
		public Material Material { get; set; }
		public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.ParentNode;

		public void Show() => Visible = true;
		public void Hide() => Visible = false;

		// Nothing is rendered, so a redraw request has nothing to refresh.
		public void QueueRedraw() { }

		public virtual void _Draw() { }

		public Transform2D GetCanvasTransform() =>
			IsInsideTree() ? GetViewport().CanvasTransform : Transform2D.Identity;

		// The position of this item on the canvas, as the children of this item see it.
		// A parent that is not a CanvasItem (a plain Node, a CanvasLayer) starts a new chain at the origin.
		internal virtual Vector2 CanvasOrigin => ParentCanvasOrigin();

		internal Vector2 ParentCanvasOrigin() =>
			GetParent() is CanvasItem parent ? parent.CanvasOrigin : Vector2.Zero;

		public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount,
			Color color, float width = -1f, bool antialiased = false) { }

		public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }

		public void DrawPrimitive(Vector2[] points, Color[] colors, Vector2[] uvs, Texture2D texture = null) { }

		public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }

		public void DrawString(Font font, Vector2 pos, string text,
			HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
			Color? modulate = null,
			TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
			TextServer.Direction direction = TextServer.Direction.Auto,
			TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
	}
}
