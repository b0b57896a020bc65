// What every test class shares: the game started as the host starts it (Player.Boot with a user://
// folder of the test's own, then the first frame loads the Main scene), typed commands, and the
// nodes the tests look at.
using System;
using System.IO;
using Godot;
using MagicPixel.Host;
using MagicPixelEngine;

namespace MagicPixel.Tests;

public abstract class GameTest : IDisposable
{
	protected readonly string _userDir = Directory.CreateTempSubdirectory("magicpixel-").FullName;

	protected GameTest() => Start();

	public void Dispose()
	{
		if (Player.Tree != null)
			Player.Quit();
		Directory.Delete(_userDir, true);
	}

	/// <summary>Starts the game again, as a new run of the player on the same user:// folder.</summary>
	protected void Start()
	{
		Player.Boot(_userDir);
		Player.Frames(1);
	}

	protected static Node Main => Player.Tree.CurrentScene;
	protected static Brush Brush => Main.GetNode<Brush>("Brush");
	protected static Simulation Sim => SimulationManager.Instance.Simulation;

	protected static void Do(params string[] lines)
	{
		foreach (string line in lines)
			Player.Execute(line);
	}
}
