// Stand-in for Unity's Skybox: a camera's own sky material.
namespace UnityEngine
{
	public class Skybox : Behaviour
	{
		public Material material { get; set; }
	}
}
