// Stand-in for Unity's ILayoutElement: a component that tells layouts the width it would like; the highest
// layoutPriority among a GameObject's components wins.
namespace UnityEngine.UI
{
	internal interface ILayoutElement
	{
		float preferredWidth { get; }
		int layoutPriority { get; }
	}
}
