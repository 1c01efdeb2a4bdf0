// Stand-in for Unity's Behaviour: a component that can be enabled and disabled (OnEnable/OnDisable).
namespace UnityEngine
{
	public class Behaviour : Component
	{
		internal bool enabledField = true;

		public bool enabled
		{
			get { return enabledField; }
			set
			{
				if (enabledField == value)
					return;
				enabledField = value;
				Refresh();
			}
		}

		/// <summary>True once OnEnable has run, until OnDisable.</summary>
		public bool isActiveAndEnabled => enabledState;
	}
}
