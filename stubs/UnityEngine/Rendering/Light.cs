// Stand-in for Unity's Light: a light source component (nothing is lit).
namespace UnityEngine
{
	public class Light : Behaviour
	{
	}
}
