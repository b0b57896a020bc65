// What every test class shares: the game started as the host starts it (Player.Boot with a user://
// folder of the test's own, then the first frame loads the Main scene), typed commands, and the
// nodes the tests look at.
using System;
using System.IO;
using Godot;
using MagicPixel.Host;
using MagicPixelEngine;
using Xunit;

namespace MagicPixel.Tests;

public abstract class GameTest : IDisposable
{
	protected readonly string _userDir = Directory.CreateTempSubdirectory("magicpixel-").FullName;

	// What the game writes to stderr: the stand-in reports there the exceptions that a script's
	// callbacks throw, as Godot does, so a test fails on any of them.
	private readonly StringWriter _errors = new();
	private readonly TextWriter _stderr = Console.Error;

	protected GameTest()
	{
		Console.SetError(_errors);
		Start();
	}

	public void Dispose()
	{
		if (Player.Tree != null)
			Player.Quit();
		Console.SetError(_stderr);
		Directory.Delete(_userDir, true);
		Assert.DoesNotContain("Unhandled exception", _errors.ToString());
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
