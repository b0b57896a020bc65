// Stand-in for the Godot 4 C# API's buttons: BaseButton (pressed state, toggle mode, Pressed and
// Toggled signals, button groups with exclusive pressing), Button, CheckBox, ButtonGroup,
// OptionButton (items, selection, ItemSelected) and the PopupMenu holding its items.
using System;
using System.Collections.Generic;

namespace Godot
{
	public partial class BaseButton : Control
	{
		public new class SignalName : Control.SignalName
		{
			public static readonly StringName Pressed = "pressed";
			public static readonly StringName Toggled = "toggled";
		}

		public delegate void ToggledEventHandler(bool toggledOn);

		public event Action Pressed
		{
			add => AddSignalHandler(SignalName.Pressed, value);
			remove => RemoveSignalHandler(SignalName.Pressed, value);
		}

		public event ToggledEventHandler Toggled
		{
			add => AddSignalHandler(SignalName.Toggled, value);
			remove => RemoveSignalHandler(SignalName.Toggled, value);
		}

		private bool _pressed;
		private bool _toggleMode;
		private ButtonGroup _buttonGroup;

		public bool Disabled { get; set; }

		// Leaving toggle mode releases the button first.
		public bool ToggleMode
		{
			get => _toggleMode;
			set
			{
				if (!value)
					ButtonPressed = false;
				_toggleMode = value;
			}
		}

		// Only a toggle button holds a pressed state. Pressing one releases the others of its group
		// (their Toggled(false) comes first), then Toggled(true) is emitted.
		public bool ButtonPressed
		{
			get => _pressed;
			set
			{
				if (!_toggleMode || _pressed == value)
					return;
				_pressed = value;
				if (value)
					UnpressGroup();
				EmitSignal(SignalName.Toggled, _pressed);
			}
		}

		public ButtonGroup ButtonGroup
		{
			get => _buttonGroup;
			set
			{
				_buttonGroup?.Buttons.Remove(this);
				_buttonGroup = value;
				_buttonGroup?.Buttons.Add(this);
			}
		}

		// Stand-in only: what a click (press and release inside the button) does in Godot. A toggle
		// button flips; in a group that does not allow unpressing, the pressed button stays pressed.
		public void Click()
		{
			if (Disabled)
				return;
			if (_toggleMode)
			{
				_pressed = !_pressed;
				UnpressGroup();
				EmitSignal(SignalName.Toggled, _pressed);
			}
			EmitSignal(SignalName.Pressed);
		}

		private void UnpressGroup()
		{
			if (_buttonGroup == null)
				return;
			if (_toggleMode && !_buttonGroup.AllowUnpress)
				_pressed = true;
			foreach (BaseButton other in _buttonGroup.LiveButtons())
			{
				if (other != this)
					other.ButtonPressed = false;
			}
		}
	}

	public partial class Button : BaseButton
	{
		public string Text { get; set; } = "";
		public Texture2D Icon { get; set; }
		public bool ExpandIcon { get; set; }
	}

	public partial class CheckBox : Button
	{
		public CheckBox()
		{
			ToggleMode = true;
		}
	}

	public partial class ButtonGroup : Resource
	{
		internal readonly List<BaseButton> Buttons = new();

		public bool AllowUnpress { get; set; }

		// A freed button leaves its group, as in Godot.
		internal BaseButton[] LiveButtons()
		{
			Buttons.RemoveAll(button => !IsInstanceValid(button));
			return Buttons.ToArray();
		}

		public BaseButton GetPressedButton()
		{
			foreach (BaseButton button in LiveButtons())
			{
				if (button.ButtonPressed)
					return button;
			}
			return null;
		}
	}

	public partial class OptionButton : Button
	{
		public new class SignalName : Button.SignalName
		{
			public static readonly StringName ItemSelected = "item_selected";
		}

		public delegate void ItemSelectedEventHandler(long index);

		public event ItemSelectedEventHandler ItemSelected
		{
			add => AddSignalHandler(SignalName.ItemSelected, value);
			remove => RemoveSignalHandler(SignalName.ItemSelected, value);
		}

		private readonly PopupMenu _popup = new PopupMenu();

		public int Selected { get; private set; } = -1;

		public PopupMenu GetPopup() => _popup;

		// The first item added to an empty button becomes the selection, without a signal.
		public void AddItem(string label, int id = -1)
		{
			_popup.AddItem(label, id);
			if (Selected < 0)
				Select(_popup.ItemCount - 1);
		}

		public void Clear()
		{
			_popup.Clear();
			Selected = -1;
			Text = "";
		}

		// Selecting from code does not emit ItemSelected.
		public void Select(int idx)
		{
			Selected = idx;
			Text = idx >= 0 ? _popup.GetItemText(idx) : "";
		}

		public int GetSelectedId() => Selected >= 0 ? _popup.GetItemId(Selected) : -1;
	}

	public partial class Popup : Window { }

	public partial class PopupMenu : Popup
	{
		private readonly List<(string Text, int Id)> _items = new();

		public int ItemCount => _items.Count;

		// An id of -1 takes the item's index, as in Godot.
		public void AddItem(string label, int id = -1) => _items.Add((label, id == -1 ? _items.Count : id));

		public void Clear() => _items.Clear();

		public int GetItemIndex(int id) => _items.FindIndex(item => item.Id == id);

		public int GetItemId(int idx) => _items[idx].Id;

		public string GetItemText(int idx) => _items[idx].Text;
	}
}
