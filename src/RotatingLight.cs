/*
 * Spins the object about the vertical axis through its position, at Speed radians per unscaled
 * second.
 */
using UnityEngine;

public class RotatingLight : MonoBehaviour
{
	public float Speed = 1;

	void Update()
	{
		this.transform.RotateAround(
			this.transform.position,
			Vector3.up,
			Time.unscaledDeltaTime * Speed * Mathf.Rad2Deg
		);
	}
}
