/*
 * Boots the game from its preloader in a throwaway data folder with the tutorial marked done. It
 * steps frames until the main menu shows a pane, and it fails on any error or exception logged
 * from any thread. The shown pane is read from MainMenuManager's private currentPane field by
 * reflection. The finally block detaches both handlers and resets TestGame, so later tests do not
 * inherit this run's hooks or state.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

public class HostStartTests
{
	[Fact]
	public void WithTheTutorialDoneTheGameStartsFromThePreloaderToTheGameModePane()
	{
		string dataFolder = Path.Combine(Path.GetTempPath(), "host-start-tests-" + Guid.NewGuid().ToString("N"));
		TestGame.Reset();
		EngineHost.AssetsFolder = Path.Combine(RepoFolder(), "Assets");   // wherever the build output is
		EngineHost.DataFolder = dataFolder;
		UnityPrefs.HasCompletedTutorialFlag = true;
		// Saved before GameHost.Start, so the flag is already stored when the started game reads
		// it.
		PlayerPrefs.Save();

		string lastScene = null;
		Action<string> onLoaded = name => lastScene = name;
		EngineHost.SceneLoaded += onLoaded;
		var problems = new System.Collections.Concurrent.ConcurrentQueue<string>();
		Application.LogCallback onLog = (message, stackTrace, type) =>
		{
			if (type == LogType.Exception || type == LogType.Error)
				problems.Enqueue(message + "\n" + stackTrace);
		};
		// The threaded log event also reports errors raised off the main thread.
		Application.logMessageReceivedThreaded += onLog;
		try
		{
			GameHost.Start(dataFolder);
			FieldInfo currentPane = typeof(MainMenuManager).GetField("currentPane", BindingFlags.Instance | BindingFlags.NonPublic);
			MainMenuManager menu = null;
			// The loop stops as soon as a menu exists with a pane set, and gives up after 900
			// steps. The assertions below then show which of the checks failed.
			for (int frame = 0; frame < 30 * 30; frame++)
			{
				GameHost.Step();
				menu = UnityEngine.Object.FindObjectOfType<MainMenuManager>();
				if (menu != null && currentPane.GetValue(menu) != null)
					break;
			}

			// Only the first three logged problems are put in the failure message, to keep it
			// readable.
			Assert.True(problems.IsEmpty, string.Join("\n", problems.ToArray(), 0, Math.Min(3, problems.Count)));
			Assert.Equal("MainMenuScene", lastScene);
			Assert.NotNull(menu);
			var shown = (MenuPaneBase)currentPane.GetValue(menu);
			Assert.NotNull(shown);
			// The pane must be the menu's own Pane_GameMode instance, not just any pane of that
			// type.
			Assert.Same(menu.Panes.Pane_GameMode, shown);
			Assert.IsType<Pane_GameMode>(shown);
			Assert.True(shown.gameObject.activeInHierarchy);
		}
		finally
		{
			EngineHost.SceneLoaded -= onLoaded;
			Application.logMessageReceivedThreaded -= onLog;
			TestGame.Reset();
		}
	}

	/// <summary>
	/// The repository root, two folders above this source file's folder, found from the path the
	/// compiler passes as CallerFilePath.
	/// </summary>
	static string RepoFolder([CallerFilePath] string thisFile = null) =>
		Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile), "..", ".."));
}
