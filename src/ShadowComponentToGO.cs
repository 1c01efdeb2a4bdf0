using UnityEngine;

/// <summary>
/// Points at the GameObject that carries this object's shadow, so the shadow can be switched on and
/// off without touching the object itself. The shadow object may be destroyed with its owner (for
/// example when trees are removed from the terrain), which the shadow optimisation checks for.
/// </summary>
public class ShadowComponentToGO : MonoBehaviour
{
	public GameObject ShadowGameObject;
}
