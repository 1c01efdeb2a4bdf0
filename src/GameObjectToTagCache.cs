/*
 * Remembers each GameObject's tag from its first lookup; later tag changes on that object are not
 * seen, and entries are never removed.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameObjectToTagCache : MonoBehaviour
{
    Dictionary<GameObject, string> tagCache = new Dictionary<GameObject, string>(1000);

    public string GetTagForGameObject(GameObject gameObject)
    {
        if (!tagCache.ContainsKey(gameObject))
        {
            tagCache.Add(gameObject, gameObject.tag);
        }

        return tagCache[gameObject];
    }
}
