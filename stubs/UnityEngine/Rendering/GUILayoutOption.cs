// Stand-in for Unity's GUILayoutOption: a size request for an automatically laid-out GUI element.
namespace UnityEngine
{
	public sealed class GUILayoutOption
	{
		internal GUILayoutOption()
		{
		}
	}
}
