// Stand-in for the Godot 4 C# API's audio: AudioStream, AudioStreamPlayer and AudioServer keep plain
// state (playing flag, volumes, buses); nothing makes a sound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Godot
{
	public partial class AudioStream : Resource { }

	public partial class AudioStreamPlayer : Node
	{
		public new class SignalName : Node.SignalName
		{
			public static readonly StringName Finished = "finished";
		}

		public event Action Finished
		{
			add => AddSignalHandler(SignalName.Finished, value);
			remove => RemoveSignalHandler(SignalName.Finished, value);
		}

		public AudioStream Stream { get; set; }
		public float VolumeDb { get; set; }
		public bool Playing { get; private set; }

		// As in Godot, a player needs a stream and a place in the tree to play.
		public void Play(float fromPosition = 0f)
		{
			if (Stream == null || !IsInsideTree())
				return;
			Playing = true;
		}

		// No playback position is kept: nothing reads it back.
		public void Seek(float toPosition) { }
	}

	public static class AudioServer
	{
		// The buses of the project's bus layout, res://default_bus_layout.tres, which the engine reads
		// at start; without one only the master bus exists.
		private static List<(string Name, float VolumeDb)> _buses;
		private static List<(string Name, float VolumeDb)> Buses => _buses ??= LoadBusLayout();

		private static List<(string Name, float VolumeDb)> LoadBusLayout()
		{
			var buses = new List<(string Name, float VolumeDb)> { ("Master", 0f) };
			string path = ProjectSettings.GlobalizePath("res://default_bus_layout.tres");
			if (!File.Exists(path))
				return buses;
			foreach (Match bus in Regex.Matches(File.ReadAllText(path), @"^bus/(\d+)/name = &""([^""]*)""", RegexOptions.Multiline))
			{
				int index = int.Parse(bus.Groups[1].Value, CultureInfo.InvariantCulture);
				while (buses.Count <= index)
					buses.Add(("", 0f));
				buses[index] = (bus.Groups[2].Value, 0f);
			}
			return buses;
		}

		public static int GetBusIndex(StringName busName) => Buses.FindIndex(bus => bus.Name == (string)busName);

		public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx] = (Buses[busIdx].Name, volumeDb);

		public static float GetBusVolumeDb(int busIdx) => Buses[busIdx].VolumeDb;
	}
}
