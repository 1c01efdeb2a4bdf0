// Stand-in for Unity's TextAsset: the contents of a text file under Resources.
using System.IO;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		readonly byte[] data;

		internal TextAsset(byte[] data) { this.data = data; }

		/// <summary>The file decoded as UTF-8 (a byte order mark is honoured and dropped).</summary>
		public string text => new StreamReader(new MemoryStream(data), true).ReadToEnd();
	}
}
