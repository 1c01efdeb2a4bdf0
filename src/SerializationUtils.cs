using System.IO;
using UnityEngine;

/// <summary>
/// Binary layout of Unity structs in replays: a Vector3 is x, y, z and a Quaternion x, y, z, w,
/// each a 4-byte float.
/// </summary>
public static class SerializationUtils
{
	public static void Write(BinaryWriter writer, Vector3 value)
	{
		writer.Write(value.x);
		writer.Write(value.y);
		writer.Write(value.z);
	}

	public static void Write(BinaryWriter writer, Quaternion value)
	{
		writer.Write(value.x);
		writer.Write(value.y);
		writer.Write(value.z);
		writer.Write(value.w);
	}

	public static Vector3 ReadVector3(BinaryReader reader)
	{
		float x = reader.ReadSingle();
		float y = reader.ReadSingle();
		float z = reader.ReadSingle();
		return new Vector3(x, y, z);
	}

	public static Quaternion ReadQuaternion(BinaryReader reader)
	{
		float x = reader.ReadSingle();
		float y = reader.ReadSingle();
		float z = reader.ReadSingle();
		float w = reader.ReadSingle();
		return new Quaternion(x, y, z, w);
	}
}
