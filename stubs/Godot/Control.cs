// Stand-in for the Godot 4 C# API's Control family: Control (anchors and offsets giving position and
// size against the parent's rectangle, global position, focus, the Resized signal), the container
// types the game's scenes use (no automatic layout: that is a renderer's), Label, TextureRect and
// CanvasLayer.
using System;

namespace Godot
{
	public partial class Control : CanvasItem
	{
		public new class SignalName : CanvasItem.SignalName
		{
			public static readonly StringName Resized = "resized";
		}

		public event Action Resized
		{
			add => AddSignalHandler(SignalName.Resized, value);
			remove => RemoveSignalHandler(SignalName.Resized, value);
		}

		public enum MouseFilterEnum
		{
			Stop = 0,
			Ignore = 2
		}

		[Flags]
		public enum SizeFlags
		{
			Fill = 1,
			ExpandFill = 3
		}

		private float _anchorLeft, _anchorTop, _anchorRight, _anchorBottom;
		private float _offsetLeft, _offsetTop, _offsetRight, _offsetBottom;
		private Vector2 _customMinimumSize;

		public float AnchorLeft { get => _anchorLeft; set => SetLayout(ref _anchorLeft, value); }
		public float AnchorTop { get => _anchorTop; set => SetLayout(ref _anchorTop, value); }
		public float AnchorRight { get => _anchorRight; set => SetLayout(ref _anchorRight, value); }
		public float AnchorBottom { get => _anchorBottom; set => SetLayout(ref _anchorBottom, value); }
		public float OffsetLeft { get => _offsetLeft; set => SetLayout(ref _offsetLeft, value); }
		public float OffsetTop { get => _offsetTop; set => SetLayout(ref _offsetTop, value); }
		public float OffsetRight { get => _offsetRight; set => SetLayout(ref _offsetRight, value); }
		public float OffsetBottom { get => _offsetBottom; set => SetLayout(ref _offsetBottom, value); }
		public Vector2 CustomMinimumSize { get => _customMinimumSize; set => SetLayout(ref _customMinimumSize, value); }

		public Vector2 Scale { get; set; } = new Vector2(1, 1);
		public float Rotation { get; set; }
		public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
		public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
		public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
		public string TooltipText { get; set; } = "";

		// The rectangle the anchors refer to: the parent control's size; the visible rect of the
		// viewport when the parent is not a canvas item; nothing under a Node2D or out of the tree.
		private Vector2 ParentAnchorSize()
		{
			if (!IsInsideTree())
				return Vector2.Zero;
			return GetParent() switch
			{
				Control parent => parent.Size,
				CanvasItem => Vector2.Zero,
				_ => GetViewport().GetVisibleRect().Size
			};
		}

		public Vector2 Position
		{
			get
			{
				Vector2 parent = ParentAnchorSize();
				return new Vector2(_anchorLeft * parent.X + _offsetLeft, _anchorTop * parent.Y + _offsetTop);
			}
			set
			{
				Vector2 parent = ParentAnchorSize();
				Vector2 size = Size;
				PlaceEdges(parent, value, size);
			}
		}

		public Vector2 Size
		{
			get
			{
				Vector2 parent = ParentAnchorSize();
				float width = _anchorRight * parent.X + _offsetRight - (_anchorLeft * parent.X + _offsetLeft);
				float height = _anchorBottom * parent.Y + _offsetBottom - (_anchorTop * parent.Y + _offsetTop);
				return new Vector2(Math.Max(width, _customMinimumSize.X), Math.Max(height, _customMinimumSize.Y));
			}
			set
			{
				Vector2 parent = ParentAnchorSize();
				Vector2 position = Position;
				PlaceEdges(parent, position, value);
			}
		}

		public Vector2 GlobalPosition
		{
			get => ParentCanvasOrigin() + Position;
			set => Position = value - ParentCanvasOrigin();
		}

		internal override Vector2 CanvasOrigin => GlobalPosition;

		public Rect2 GetRect() => new Rect2(Position, Size);

		public void GrabFocus() => GetViewport()?.SetGuiFocusOwner(this);

		public bool HasFocus() => IsInsideTree() && GetViewport().GuiGetFocusOwner() == this;

		// Nothing reads theme constants back, so an override is not kept.
		public void AddThemeConstantOverride(StringName name, int constant) { }

		// Offsets are what is stored: the edges are turned back into offsets against the anchors.
		private void PlaceEdges(Vector2 parent, Vector2 position, Vector2 size)
		{
			Vector2 before = Size;
			_offsetLeft = position.X - _anchorLeft * parent.X;
			_offsetTop = position.Y - _anchorTop * parent.Y;
			_offsetRight = position.X + size.X - _anchorRight * parent.X;
			_offsetBottom = position.Y + size.Y - _anchorBottom * parent.Y;
			EmitResizedIfChanged(before);
		}

		private void SetLayout<T>(ref T field, T value)
		{
			Vector2 before = Size;
			field = value;
			EmitResizedIfChanged(before);
		}

		private void EmitResizedIfChanged(Vector2 before)
		{
			if (Size != before)
				EmitSignal(SignalName.Resized);
		}
	}

	public partial class Container : Control { }

	public partial class BoxContainer : Container { }

	public partial class VBoxContainer : BoxContainer { }

	public partial class HBoxContainer : BoxContainer { }

	public partial class GridContainer : Container
	{
		public int Columns { get; set; } = 1;
	}

	public partial class MarginContainer : Container { }

	public partial class PanelContainer : Container { }

	public partial class CenterContainer : Container { }

	public partial class ScrollContainer : Container
	{
		// Godot keeps the bars as internal children; here they are owned but outside the child list.
		private readonly VScrollBar _vScrollBar = new VScrollBar();

		public VScrollBar GetVScrollBar() => _vScrollBar;
	}

	public partial class Label : Control
	{
		public string Text { get; set; } = "";
	}

	public partial class TextureRect : Control
	{
		public enum ExpandModeEnum
		{
			KeepSize,
			IgnoreSize
		}

		public enum StretchModeEnum
		{
			Scale
		}

		public Texture2D Texture { get; set; }
		public ExpandModeEnum ExpandMode { get; set; } = ExpandModeEnum.KeepSize;
		public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Scale;
	}

	// A Node, not a CanvasItem: the items under it start a new canvas chain.
	public partial class CanvasLayer : Node { }
}
