// Stand-in for the Godot 4 C# API's 2D nodes: Node2D (position and global position through the
// parent chain), Sprite2D (texture as plain state) and Camera2D (zoom, current camera and the canvas
// transform it gives its viewport, anchored at the screen centre like Godot's drag-centre mode).
namespace Godot
{
	public partial class Node2D : CanvasItem
	{
		public Vector2 Position { get; set; }

		public Vector2 GlobalPosition
		{
			get => ParentCanvasOrigin() + Position;
			set => Position = value - ParentCanvasOrigin();
		}

		internal override Vector2 CanvasOrigin => GlobalPosition;
	}

	public partial class Sprite2D : Node2D
	{
		public Texture2D Texture { get; set; }
		public bool Centered { get; set; } = true;
	}

	public partial class Camera2D : Node2D
	{
		public Vector2 Zoom { get; set; } = new Vector2(1, 1);

		public void MakeCurrent() => GetViewport()?.SetCurrentCamera(this);

		// As in Godot, a camera entering a viewport that has no current camera becomes current.
		public override void _EnterTree()
		{
			if (GetViewport() is Viewport viewport && viewport.GetCamera2D() == null)
				viewport.SetCurrentCamera(this);
		}

		// The camera's global position lands on the centre of the viewport, scaled by Zoom.
		internal Transform2D CanvasTransformFor(Viewport viewport)
		{
			Vector2 centre = viewport.GetVisibleRect().Size / 2f;
			Vector2 origin = centre - GlobalPosition * Zoom;
			return new Transform2D(new Vector2(Zoom.X, 0), new Vector2(0, Zoom.Y), origin);
		}
	}
}
