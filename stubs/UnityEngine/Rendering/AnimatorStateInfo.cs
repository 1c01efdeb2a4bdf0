// Stand-in for Unity's AnimatorStateInfo: which state an Animator layer is in.
namespace UnityEngine
{
	public struct AnimatorStateInfo
	{
		readonly string stateName;

		internal AnimatorStateInfo(string stateName)
		{
			this.stateName = stateName;
		}

		public bool IsName(string name)
		{
			return name == stateName;
		}
	}
}
