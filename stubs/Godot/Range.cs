// Stand-in for the Godot 4 C# API's Range family: Range (value kept within MinValue..MaxValue and
// snapped to Step, ValueChanged emitted when the value changes), Slider/HSlider and ScrollBar/VScrollBar.
using System;

namespace Godot
{
	public partial class Range : Control
	{
		public new class SignalName : Control.SignalName
		{
			public static readonly StringName ValueChanged = "value_changed";
		}

		public delegate void ValueChangedEventHandler(double value);

		public event ValueChangedEventHandler ValueChanged
		{
			add => AddSignalHandler(SignalName.ValueChanged, value);
			remove => RemoveSignalHandler(SignalName.ValueChanged, value);
		}

		private double _value;
		private double _min;
		private double _max = 100;

		public double Step { get; set; } = 0.01;

		/// <summary>
		/// Unlike Godot, moving a bound here emits no changed signal.
		/// </summary>
		public double MinValue
		{
			get => _min;
			set
			{
				_min = value;
				_max = Math.Max(_max, _min);
				Value = _value;
			}
		}

		public double MaxValue
		{
			get => _max;
			set
			{
				_max = Math.Max(value, _min);
				Value = _value;
			}
		}

		public double Value
		{
			get => _value;
			set
			{
				if (!double.IsFinite(value))
					return;
				if (Step > 0)
					value = Math.Round((value - _min) / Step, MidpointRounding.AwayFromZero) * Step + _min;
				value = Math.Clamp(value, _min, _max);
				if (value == _value)
					return;
				_value = value;
				EmitSignal(SignalName.ValueChanged, _value);
			}
		}
	}

	public partial class Slider : Range
	{
		internal Slider()
		{
			Step = 1;
		}
	}

	public partial class HSlider : Slider { }

	public partial class ScrollBar : Range
	{
		internal ScrollBar()
		{
			Step = 0;
		}
	}

	public partial class VScrollBar : ScrollBar { }
}
