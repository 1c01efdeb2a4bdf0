// Stand-in for Unity's Joint: links its body to another; settings kept, nothing simulated.
namespace UnityEngine
{
	public class Joint : Component
	{
		public Rigidbody connectedBody { get; }
		public Vector3 anchor { get; set; }
		public bool autoConfigureConnectedAnchor { get; set; } = true;
	}
}
