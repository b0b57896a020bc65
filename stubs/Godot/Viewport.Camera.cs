// Stand-in for the Godot 4 C# API's Viewport members of the 2D/UI part (the rest of Viewport is in
// the core files): the current Camera2D, the canvas transform it gives, and the GUI focus owner.
namespace Godot
{
	public partial class Viewport
	{
		private Camera2D _currentCamera2D;
		private Transform2D _canvasTransform = Transform2D.Identity;
		private Control _guiFocusOwner;

		public Camera2D GetCamera2D() =>
			_currentCamera2D != null && IsInstanceValid(_currentCamera2D) && _currentCamera2D.IsInsideTree()
				? _currentCamera2D : null;

		// Stand-in only (Godot does this inside Camera2D.MakeCurrent).
		internal void SetCurrentCamera(Camera2D camera) => _currentCamera2D = camera;

		// With a current camera, the transform follows the camera's position and zoom, as Godot
		// updates it whenever the camera moves; otherwise it is what was last set.
		public Transform2D CanvasTransform
		{
			get => GetCamera2D() is Camera2D camera ? camera.CanvasTransformFor(this) : _canvasTransform;
			set => _canvasTransform = value;
		}

		public Control GuiGetFocusOwner() =>
			_guiFocusOwner != null && IsInstanceValid(_guiFocusOwner) && _guiFocusOwner.IsInsideTree()
				? _guiFocusOwner : null;

		// Stand-in only (Godot does this inside Control.GrabFocus).
		internal void SetGuiFocusOwner(Control control) => _guiFocusOwner = control;
	}
}
