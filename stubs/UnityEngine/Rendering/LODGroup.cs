// Stand-in for Unity's LODGroup: picks which level of detail shows; a forced level is kept (-1 = automatic).
namespace UnityEngine
{
	public class LODGroup : Component
	{
		internal int forcedLod = -1;

		public void ForceLOD(int index)
		{
			forcedLod = index;
		}
	}
}
