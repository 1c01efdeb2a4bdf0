// Stand-in for Unity's Shader: a shader asset, known by name, with the tags its SubShader declares.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Shader : Object
	{
		internal readonly Dictionary<string, string> tags = new Dictionary<string, string>();
	}
}
