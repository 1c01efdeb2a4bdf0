// Runs the game from its first scene: `dotnet run --project host -- [frames | seconds s] [data folder]`.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

public static class Program
{
	public static int Main(string[] args)
	{
		// With no arguments the loop runs until the game itself quits.
		int limit = int.MaxValue;
		// An argument ending in s is seconds of game time, rounded up to whole frames (2s at 30
		// frames a second gives 60); any other is a frame count.
		if (args.Length > 0)
			limit = args[0].EndsWith("s")
				? (int)Math.Ceiling(float.Parse(args[0].TrimEnd('s'), CultureInfo.InvariantCulture) / GameHost.FrameTime)
				: int.Parse(args[0], CultureInfo.InvariantCulture);
		string dataFolder = args.Length > 1 ? args[1] : Path.Combine(Directory.GetCurrentDirectory(), "data");

		// Subscribed before Start so the first scene's load is reported too.
		EngineHost.SceneLoaded += name => Console.WriteLine("[host] frame " + Time.frameCount + ": scene " + name + " loaded");
		GameHost.Start(dataFolder);
		Console.WriteLine("[host] data folder: " + EngineHost.DataFolder);
		Console.WriteLine("[host] server stand-in: " + GameHost.ServerUrl);

		int frames = 0;
		// The loop ends at whichever comes first, the game quitting or the frame limit.
		while (!EngineHost.QuitRequested && frames < limit)
		{
			GameHost.Step();
			frames++;
		}
		Console.WriteLine("[host] stopped after " + frames + " frames (" + (frames * GameHost.FrameTime).ToString("0.0", CultureInfo.InvariantCulture) + " s of game time)"
			+ (EngineHost.QuitRequested ? ": the game quit" : ""));
		return 0;
	}
}
