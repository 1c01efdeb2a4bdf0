// Stand-in for Unity's Material: a shader plus named values and keywords, all kept (color is "_Color",
// mainTexture "_MainTex", as in Unity); nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Material : Object
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		readonly HashSet<string> keywords = new HashSet<string>();

		public Shader shader { get; set; }

		public Material(Shader shader)
		{
			this.shader = shader;
		}

		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			values = new Dictionary<string, object>(source.values);
			keywords = new HashSet<string>(source.keywords);
		}

		public Color color
		{
			get { return GetValue<Color>("_Color"); }
			set { SetColor("_Color", value); }
		}

		public Texture mainTexture
		{
			set { values["_MainTex"] = value; }
		}

		T GetValue<T>(string name)
		{
			object value;
			return values.TryGetValue(name, out value) ? (T)value : default(T);
		}

		public void SetColor(string name, Color value)
		{
			values[name] = value;
		}

		public void SetFloat(string name, float value)
		{
			values[name] = value;
		}

		public Texture GetTexture(string name)
		{
			return GetValue<Texture>(name);
		}

		/// <summary>With no shader source to read, a material has the properties given values.</summary>
		public bool HasProperty(string name)
		{
			return values.ContainsKey(name);
		}

		public void EnableKeyword(string keyword)
		{
			keywords.Add(keyword);
		}

		public void DisableKeyword(string keyword)
		{
			keywords.Remove(keyword);
		}

		/// <summary>The shader's tag value, or "" when the shader has no such tag.</summary>
		public string GetTag(string tag, bool searchFallbacks)
		{
			string value;
			return shader != null && shader.tags.TryGetValue(tag, out value) ? value : "";
		}

		public bool SetPass(int pass)
		{
			return true;
		}
	}
}
