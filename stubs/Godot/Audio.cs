// Stand-in for the Godot 4 C# API's audio: AudioStream (its length, read from a WAV's header),
// AudioStreamPlayer (plays a stream to its end, then stops and emits finished) and AudioServer keep
// plain state (position, volumes, buses); nothing makes a sound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Godot
{
	public partial class AudioStream : Resource
	{
		// Stand-in only: the length in seconds; 0 when it can't be read (ogg, mp3), and then the
		// stream plays on.
		internal double Length { get; private init; }

		// A WAV's length is its data chunk's bytes over the bytes per second of its fmt chunk.
		internal static AudioStream FromWav(string file)
		{
			using var reader = new BinaryReader(File.OpenRead(file));
			reader.ReadBytes(12); // "RIFF", size, "WAVE"
			uint bytesPerSecond = 0;
			while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
			{
				string id = Encoding.ASCII.GetString(reader.ReadBytes(4));
				uint size = reader.ReadUInt32();
				if (id == "data")
					return new AudioStream { Length = bytesPerSecond == 0 ? 0 : (double)size / bytesPerSecond };
				long next = reader.BaseStream.Position + size + (size & 1);
				if (id == "fmt ")
				{
					reader.ReadBytes(8); // format, channels, sample rate
					bytesPerSecond = reader.ReadUInt32();
				}
				reader.BaseStream.Position = next;
			}
			return new AudioStream();
		}
	}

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

		private double _position;

		// As in Godot, a player needs a stream and a place in the tree to play.
		public void Play(float fromPosition = 0f)
		{
			if (Stream == null || !IsInsideTree())
				return;
			_position = fromPosition;
			Playing = true;
		}

		public void Seek(float toPosition) => _position = toPosition;

		// Stand-in only: a frame's time of playback; at the stream's end it stops and emits finished.
		internal void Advance(double delta)
		{
			if (!Playing || Stream.Length <= 0)
				return;
			_position += delta;
			if (_position < Stream.Length)
				return;
			Playing = false;
			EmitSignal(SignalName.Finished);
		}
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
