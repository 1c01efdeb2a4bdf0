// Stand-in for Unity's Renderer: what draws an object (nothing is drawn); keeps its materials and property block.
// Reading material gives this renderer its own copy of the shared material, as Unity does.
namespace UnityEngine
{
	public class Renderer : Component
	{
		Material ownMaterial;
		MaterialPropertyBlock propertyBlock;

		public bool enabled { get; set; } = true;
		public Material sharedMaterial { get; set; }

		public Material material
		{
			get
			{
				if (sharedMaterial != null && ownMaterial != sharedMaterial)
				{
					sharedMaterial = new Material(sharedMaterial);
					ownMaterial = sharedMaterial;
				}
				return sharedMaterial;
			}
			set { ownMaterial = sharedMaterial = value; }
		}

		public void SetPropertyBlock(MaterialPropertyBlock properties)
		{
			propertyBlock = new MaterialPropertyBlock();
			propertyBlock.CopyFrom(properties);
		}
	}
}
