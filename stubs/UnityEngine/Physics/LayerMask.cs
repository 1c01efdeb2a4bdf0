// Stand-in for Unity's LayerMask: layer names to numbers, from Unity's built-in layers and the game's own layer.
namespace UnityEngine
{
	public struct LayerMask
	{
		// Built-in layers 0-5 (3 is unnamed); user layers begin at 8, where the game's project defines its ghost car layer.
		static readonly string[] layerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "GhostCarLayer" };

		public static int NameToLayer(string layerName)
		{
			if (string.IsNullOrEmpty(layerName))
				return -1;
			return System.Array.IndexOf(layerNames, layerName);
		}
	}
}
