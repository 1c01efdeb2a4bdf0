// The part of Unity's player the game needs: the server stand-in and the data folder, the scenes and prefabs the
// code loads by name, the first scene, and the frame loop.
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameHost
{
	public const string FirstSceneName = "PreloaderScene";
	public const float FrameTime = 1f / 30f;

	static GameServerHost server;

	/// <summary>Starts the server stand-in (once), points the game at it, sets the data folder, registers the
	/// scenes and prefabs and loads the first scene.</summary>
	public static void Start(string dataFolder)
	{
		if (server == null)
			server = GameServerHost.Start();
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.BaseUrl);
		EngineHost.Reset();
		EngineHost.DataFolder = Path.GetFullPath(dataFolder);
		Scenes.Register();
		Prefabs.Register();
		SceneManager.LoadScene(FirstSceneName);
	}

	public static string ServerUrl => server?.BaseUrl;

	/// <summary>One frame of FrameTime.</summary>
	public static void Step() => EngineHost.Step(FrameTime);
}
