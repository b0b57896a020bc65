// Stands in for the Godot player: `dotnet run --project stubs/Host [-- --user-dir DIR]` starts the
// game and reads typed commands, one a line, from standard input until quit or end of input.
using System;
using System.IO;

namespace MagicPixel.Host;

public static class Program
{
	public static int Main(string[] args)
	{
		string userDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MagicPixel");
		if (args.Length == 2 && args[0] == "--user-dir")
			userDir = args[1];
		else if (args.Length != 0)
		{
			Console.Error.WriteLine("usage: Host [--user-dir DIR]");
			return 2;
		}

		var tree = Player.Boot(userDir);
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			try
			{
				if (!Player.Execute(line))
					break;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine($"{line.Trim()}: {e.Message}");
			}
		}
		if (Player.Tree != null)
			Player.Quit();
		return tree.ExitCode;
	}
}
