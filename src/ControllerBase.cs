/*
 * Declares the abstract contract for a car controller component, which is initialised with a
 * CarScript and then queried for steering angle, drive direction and movement permission.
 */
using UnityEngine;

public abstract class ControllerBase : MonoBehaviour
{
	public abstract void Init(CarScript car);
	public abstract float GetDesiredWorldAngle();
	public abstract float GetDriveDirection();
	public abstract void Reset();
	public abstract void SetRespawnAvailability(bool isAvailable);
	public abstract bool IsAllowingMovement();
}
