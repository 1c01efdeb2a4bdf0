// Stand-in for Unity's LODGroup: picks which level of detail shows; nothing is drawn, so a forced level changes nothing.
namespace UnityEngine
{
	public class LODGroup : Component
	{
		public void ForceLOD(int index)
		{
		}
	}
}
