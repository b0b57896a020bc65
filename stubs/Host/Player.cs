// Stands in for the Godot player: what it does to start the game (res:// and user://, the scene
// tree, the autoloads of the project settings), its main loop at 60 frames per second of game
// time, and the typed commands that take the place of a player's mouse, keys and screen.
// Program runs it from standard input; tests call it directly, so both start the game alike.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Godot;

namespace MagicPixel.Host;

public static class Player
{
	private const double FrameTime = 1.0 / 60.0;

	/// <summary>The running game's tree, null before Boot and after Quit.</summary>
	public static SceneTree Tree { get; private set; }

	/// <summary>
	/// Starts the game as the Godot player does: res:// is the repository root, user:// the given
	/// folder; the autoloads join the root and GameFlow._Ready asks for the Main scene, which the
	/// first frame loads. A game still running is quit first.
	/// </summary>
	public static SceneTree Boot(string userDir)
	{
		if (Tree != null)
			Quit();

		ProjectSettings.ResourceRoot = FindRepositoryRoot();
		ProjectSettings.UserDataDir = Path.GetFullPath(userDir);
		Directory.CreateDirectory(ProjectSettings.UserDataDir);

		// Each start is a new process for the game: its settings are read again from user://.
		typeof(SettingsStore).GetProperty(nameof(SettingsStore.Current)).SetValue(null, null);

		PackedScene.ClearBuilders();
		Scenes.Register();

		Tree = new SceneTree();
		AddAutoload(new GameFlow(), "GameFlow");
		AddAutoload(new InputManager(), "InputManager");
		AddAutoload(new Haptics(), "Haptics");
		return Tree;
	}

	/// <summary>Runs n frames, fewer if the game quits.</summary>
	public static void Frames(int n)
	{
		for (int i = 0; i < n && !Tree.QuitRequested; i++)
			Tree.Step(FrameTime);
	}

	/// <summary>
	/// Runs one typed command (see README). Returns false when the game is over: after quit, or
	/// when the game itself quit.
	/// </summary>
	public static bool Execute(string line)
	{
		string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return true;

		switch (words[0])
		{
			case "frames":
				Frames(int.Parse(words[1], CultureInfo.InvariantCulture));
				break;
			case "pointer":
				Input.WarpMouse(new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture)));
				break;
			case "press":
				Input.ActionPress(words[1]);
				break;
			case "release":
				Input.ActionRelease(words[1]);
				break;
			case "window":
				DisplayServer.WindowSetSize(new Vector2I(int.Parse(words[1], CultureInfo.InvariantCulture), int.Parse(words[2], CultureInfo.InvariantCulture)));
				break;
			case "click":
				FindNode<BaseButton>(words[1]).Click();
				break;
			case "slider":
				FindNode<global::Godot.Range>(words[1]).Value = double.Parse(words[2], CultureInfo.InvariantCulture);
				break;
			case "option":
				var optionButton = FindNode<OptionButton>(words[1]);
				int index = int.Parse(words[2], CultureInfo.InvariantCulture);
				optionButton.Select(index);
				optionButton.EmitSignal(OptionButton.SignalName.ItemSelected, index);
				break;
			case "screenshot":
				Screenshot(line.Trim().Substring("screenshot".Length).Trim());
				break;
			case "tree":
				Tree.Root.PrintTreePretty();
				break;
			case "quit":
				Quit();
				return false;
			default:
				throw new ArgumentException($"unknown command '{words[0]}'");
		}
		return !Tree.QuitRequested;
	}

	/// <summary>
	/// Writes the simulation's texture, the image the Main scene's Sprite2D shows, as a PNG.
	/// </summary>
	private static void Screenshot(string pngPath)
	{
		var sprite = Tree.CurrentScene.GetNode<Sprite2D>("Sprite2D");
		sprite.Texture.GetImage().SavePng(Path.GetFullPath(pngPath));
	}

	/// <summary>
	/// Ends the game as the player does on quitting: every node leaves the tree.
	/// </summary>
	public static void Quit()
	{
		var nodes = new List<Node>(Tree.Root.GetChildren());
		nodes.Reverse();
		foreach (Node node in nodes)
		{
			Tree.Root.RemoveChild(node);
			node.Free();
		}
		Tree = null;
	}

	/// <summary>
	/// The folder holding MagicPixel.sln, looked for upwards from the current directory, then from
	/// this program's location.
	/// </summary>
	private static string FindRepositoryRoot()
	{
		foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
		{
			for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
			{
				if (File.Exists(Path.Combine(dir.FullName, "MagicPixel.sln")))
					return dir.FullName;
			}
		}
		throw new DirectoryNotFoundException("MagicPixel.sln not found above the current directory or the program.");
	}

	private static void AddAutoload(Node node, string name)
	{
		node.Name = name;
		Tree.Root.AddChild(node);
	}

	/// <summary>
	/// A node path from the current scene (absolute paths start at /root).
	/// </summary>
	private static T FindNode<T>(string path) where T : Node
	{
		Node from = Tree.CurrentScene ?? Tree.Root;
		return from.GetNode<T>(path);
	}
}
