// Stand-in for the Godot 4 C# API's audio: AudioStream, AudioStreamPlayer and AudioServer keep plain
// state (playing flag, position, volumes, buses); nothing makes a sound.
using System;
using System.Collections.Generic;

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

		private float _position;

		public AudioStream Stream { get; set; }
		public float VolumeDb { get; set; }
		public bool Playing { get; private set; }

		// As in Godot, a player needs a stream and a place in the tree to play.
		public void Play(float fromPosition = 0f)
		{
			if (Stream == null || !IsInsideTree())
				return;
			_position = fromPosition;
			Playing = true;
		}

		public void Stop()
		{
			Playing = false;
			_position = 0f;
		}

		public void Seek(float toPosition)
		{
			if (Playing)
				_position = toPosition;
		}

		public float GetPlaybackPosition() => Playing ? _position : 0f;
	}

	public static class AudioServer
	{
		// Only the master bus exists until more are added (no bus layout ships with the project).
		private static readonly List<(string Name, float VolumeDb)> Buses = new() { ("Master", 0f) };

		public static int BusCount => Buses.Count;

		public static void AddBus(int atPosition = -1)
		{
			var bus = ($"New Bus {Buses.Count}", 0f);
			if (atPosition < 0 || atPosition >= Buses.Count)
				Buses.Add(bus);
			else
				Buses.Insert(atPosition, bus);
		}

		public static void SetBusName(int busIdx, string name) => Buses[busIdx] = (name, Buses[busIdx].VolumeDb);

		public static int GetBusIndex(StringName busName) => Buses.FindIndex(bus => bus.Name == (string)busName);

		public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx] = (Buses[busIdx].Name, volumeDb);

		public static float GetBusVolumeDb(int busIdx) => Buses[busIdx].VolumeDb;
	}
}
