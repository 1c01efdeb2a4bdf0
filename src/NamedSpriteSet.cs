using UnityEngine;

/// <summary>
/// A set of sprites looked up by the sprite's own name, e.g. a track logo by scene code or a coin
/// pack picture by product sprite name.
/// </summary>
public class NamedSpriteSet : MonoBehaviour
{
	public Sprite[] Sprites;

	/// <summary>
	/// Returns null when no sprite of that name is in the set.
	/// </summary>
	public Sprite GetSprite(string spriteName)
	{
		for (int i = 0; i < Sprites.Length; i++)
		{
			if (Sprites[i] != null && Sprites[i].name == spriteName)
				return Sprites[i];
		}
		return null;
	}
}
