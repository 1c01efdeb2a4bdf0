// Stand-in for Unity's SceneManager: scenes are the builders registered with EngineHost.RegisterScene. A load
// happens at the start of the next frame: the objects not kept by DontDestroyOnLoad are destroyed, then the scene is built.
namespace UnityEngine.SceneManagement
{
	public static class SceneManager
	{
		public static void LoadScene(string sceneName) => EngineHost.QueueSceneLoad(sceneName, null);

		/// <summary>Null (with an error logged) if no scene has that name.</summary>
		public static AsyncOperation LoadSceneAsync(string sceneName)
		{
			var operation = new AsyncOperation();
			return EngineHost.QueueSceneLoad(sceneName, operation) ? operation : null;
		}
	}
}
