// Stand-in for Unity's MaterialPropertyBlock: per-renderer shader values laid over a material; kept by name.
using System.Collections.Generic;

namespace UnityEngine
{
	public class MaterialPropertyBlock
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public void SetColor(string name, Color value)
		{
			values[name] = value;
		}

		public void SetFloat(string name, float value)
		{
			values[name] = value;
		}

		public void SetTexture(string name, Texture value)
		{
			values[name] = value;
		}

		internal void CopyFrom(MaterialPropertyBlock other)
		{
			foreach (var pair in other.values)
				values[pair.Key] = pair.Value;
		}
	}
}
