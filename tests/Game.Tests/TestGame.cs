using System;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

/// Shared set-up for tests that run the game's own code on the engine stand-in.
static class TestGame
{
	/// The server stand-in that tests talk to unless they start their own: the game's analytics and
	/// error reports go to it too, never to an outside address.
	static readonly GameServerHost sharedServer = GameServerHost.Start();

	/// A fresh engine and data folder with no game database yet, and the build info loaded on the
	/// engine's thread as the preloader does at launch. Returns the game's storage path.
	/// (StoragePaths keeps the folder it found first for the whole run, so game.db is deleted.)
	public static string StartWithoutDatabase()
	{
		Reset();
		Environment.SetEnvironmentVariable("GAME_SERVER_URL", sharedServer.BaseUrl);
		EngineHost.DataFolder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
		string internalStorage = StoragePaths.GetInternalStoragePath_CallOnUIThread();
		File.Delete(Path.Combine(internalStorage, "game.db"));
		BuildInfo.EnsureCurrentIsLoaded();
		return internalStorage;
	}

	/// Resets the engine while no game task is inside the database: one left waiting there for the engine's thread
	/// would hold the database's lock for good (one that comes after finds the engine gone and gives up).
	public static void Reset()
	{
		object dbLock = typeof(GameDb).GetField("_connectionLock", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(GameDb.Instance);
		StepUntil(() => Monitor.TryEnter(dbLock), 30f);
		try
		{
			EngineHost.Reset();
		}
		finally
		{
			Monitor.Exit(dbLock);
		}
	}

	/// The scene-wide script of the host's menu scene (the nationalities, say) that a test hands to the game's data
	/// calls, as the menu's panes hand theirs: the menu scene is loaded.
	public static T MenuSceneObject<T>() where T : UnityEngine.Object
	{
		Scenes.Register();
		Prefabs.Register();
		UnityEngine.SceneManagement.SceneManager.LoadScene(LevelLoader.MainMenuSceneName);
		EngineHost.Step(0.01f);
		return UnityEngine.Object.FindObjectOfType<T>();
	}

	/// Runs work through BackgroundWorker, as the panes do, stepping the engine (about in real time)
	/// so that its foreground tasks and coroutines run.
	public static T RunOnBackgroundThread<T>(Func<T> work)
	{
		T result = default(T);
		Exception error = null;
		var task = BackgroundWorker.Instance.ExecuteBackgroundTask(work, r => result = r, e => error = e);
		StepUntil(() => task.IsDone, 30f);
		if (error != null)
		{
			throw new Exception("The background task failed", error);
		}
		return result;
	}

	/// Steps the engine until the condition holds, failing after the given wall-clock seconds.
	public static void StepUntil(Func<bool> condition, float seconds)
	{
		var deadline = DateTime.UtcNow.AddSeconds(seconds);
		while (!condition())
		{
			Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the game");
			EngineHost.Step(0.01f);
			Thread.Sleep(10);
		}
	}

	/// A fresh game (as StartWithoutDatabase) on a server stand-in of the test's own, whose requests it can check; the
	/// engine is reset afterwards. The test is given the server and the game's storage path.
	public static void WithServer(Action<GameServerHost, string> test)
	{
		string internalStorage = StartWithoutDatabase();
		using (var server = GameServerHost.Start())
		{
			Environment.SetEnvironmentVariable("GAME_SERVER_URL", server.BaseUrl);
			try
			{
				test(server, internalStorage);
			}
			finally
			{
				Reset();
				Environment.SetEnvironmentVariable("GAME_SERVER_URL", sharedServer.BaseUrl);
			}
		}
	}

	/// An invite code for the league as the invite controls ask the server for one to share by SMS.
	public static string CreateSmsInviteCode(string leagueGuid)
	{
		return RunOnBackgroundThread(() => ApiRequest.MakeApiRequest<CreateInviteRequest, CreateInviteResponse>(ApiRequestMethod.POST, "/multiplayer/invites/create",
			new CreateInviteRequest { leagueGuid = leagueGuid, destination = Invite.InviteDestination.SMS.ToString() })).inviteShortCode;
	}


	// The invite controls' request and answer (FriendsLeagueInviteControls keeps its own private).
	class CreateInviteRequest
	{
		public string leagueGuid;
		public string destination;
	}

	class CreateInviteResponse
	{
		public string inviteShortCode;
		public string linkUrl;
	}
}
