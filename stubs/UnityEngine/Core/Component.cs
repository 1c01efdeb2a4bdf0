// Stand-in for Unity's Component: something attached to a GameObject. Also tracks the component's lifecycle
// (Awake once when first active, OnEnable/OnDisable as its active-and-enabled state changes).
namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject gameObjectField;
		internal bool awoken;
		internal bool enabledState;
		internal bool started;

		public GameObject gameObject => gameObjectField;

		public Transform transform => gameObjectField.transform;

		public string tag
		{
			set { gameObjectField.tag = value; }
		}

		public bool CompareTag(string tag) => gameObjectField.CompareTag(tag);

		public T GetComponent<T>() => gameObjectField.GetComponent<T>();

		public T[] GetComponents<T>() => gameObjectField.GetComponents<T>();

		public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectField.GetComponentInChildren<T>(includeInactive);

		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectField.GetComponentsInChildren<T>(includeInactive);

		public T GetComponentInParent<T>() => gameObjectField.GetComponentInParent<T>();

		/// <summary>Brings the lifecycle in line with the GameObject's active state and the enabled flag. While a scene
		/// or an Instantiate is being built, the call is put off until the build ends.</summary>
		internal void Refresh()
		{
			if (destroyed || gameObjectField.isAsset)
				return;
			if (EngineHost.Deferring)
			{
				EngineHost.Defer(this);
				return;
			}
			if (!awoken && gameObjectField.activeInHierarchy)
			{
				awoken = true;
				Messages.Send(this, "Awake");
			}
			if (this is Behaviour b)
			{
				bool want = !destroyed && gameObjectField.activeInHierarchy && b.enabledField;
				if (want != enabledState)
				{
					enabledState = want;
					EngineHost.SetLive(b, want);
					Messages.Send(this, want ? "OnEnable" : "OnDisable");
				}
			}
			if (this is MonoBehaviour m && !gameObjectField.activeInHierarchy)
				Coroutines.StopAll(m);
		}
	}
}
