// Stand-in for Unity's MeshFilter: holds the mesh a renderer draws; reading mesh gives this filter its own copy
// of the shared mesh, as Unity does.
namespace UnityEngine
{
	public class MeshFilter : Component
	{
		Mesh ownMesh;

		public Mesh sharedMesh { get; set; }

		public Mesh mesh
		{
			get
			{
				if (sharedMesh == null)
					sharedMesh = new Mesh();
				else if (ownMesh != sharedMesh)
					sharedMesh = sharedMesh.Copy();
				ownMesh = sharedMesh;
				return ownMesh;
			}
			set { ownMesh = sharedMesh = value; }
		}
	}
}
