/*
 * Limits how many car name bubbles are shown at once. Every 1.5 seconds it walks the cars in array
 * order, starting at index 1. A bubble is shown only if its text centre is on screen, more than 10
 * units in front of the camera, and far enough in angle from the last shown bubble, up to two
 * bubbles in total. Every other bubble is told to fade out.
 */
using System.Collections.Generic;
using UnityEngine;

public class NameBubblesManager : MonoBehaviour
{
	const float BubblesMinProportionOfCameraFovApart = 0.25f;
	const float BubblesMinDistInFrontOfCameraPlane = 10f;

	private Camera gameCamera;
	private Transform gameCameraTransform;
	private float minAngleSeparation;
	CarScript[] carsByDistanceIncludingGhosts;
	Dictionary<CarScript, NameBubble> nameBubblesByCar;

	private LapProgressWatcher playerLapProgressWatcher;

	public void Init(Camera gameCamera, CarScript[] carsByDistanceIncludingGhosts)
	{
		this.gameCamera = gameCamera;
		gameCameraTransform = this.gameCamera.transform;
		// A 60° field of view gives a minimum separation of 15°.
		minAngleSeparation = this.gameCamera.fieldOfView * BubblesMinProportionOfCameraFovApart;
		this.carsByDistanceIncludingGhosts = carsByDistanceIncludingGhosts;
		nameBubblesByCar = new Dictionary<CarScript, NameBubble>();
		for (int i = 0; i < this.carsByDistanceIncludingGhosts.Length; i++)
		{
			CarScript car = this.carsByDistanceIncludingGhosts[i];
			NameBubble bubble = car.GetComponentInChildren<NameBubble>();
			if (bubble != null)
			{
				nameBubblesByCar.Add(car, bubble);
			}
		}

		// The method is passed by name, so renaming UpdateBubbleVisibility would break the
		// repeating call.
		this.ScheduleRepeating("UpdateBubbleVisibility", 1.5f);

	}

	private void UpdateBubbleVisibility()
	{
		if (!this.enabled) return;

		// Hide bubbles behind others.
		int numClusters = 0;
		Vector3 mostRecentDisplayedBubblePosition = new Vector3();

		const int MaxNumClusters = 2;
		// Index 0 is skipped, so the first car in the array never has its bubble visibility set
		// here.
		for (int i = 1; i < carsByDistanceIncludingGhosts.Length; i++)
		{
			CarScript c = carsByDistanceIncludingGhosts[i];

			NameBubble bubble;
			if (nameBubblesByCar.TryGetValue(c, out bubble))
			{
				if (numClusters >= MaxNumClusters)
				{
					// We've drawn enough bubbles for now - hide further ones
					bubble.SetTargetVisibility(false);
				}
				else
				{
					Vector3 thisBubblePosition = bubble.GetCurrentTextMeshCentre();

					if (IsOnScreen(thisBubblePosition))
					{
						// Each candidate is compared only with the most recently shown bubble, not
						// with every shown bubble.
						if (numClusters == 0 || IsFarEnoughApart(thisBubblePosition, mostRecentDisplayedBubblePosition))
						{
							numClusters++;
							mostRecentDisplayedBubblePosition = thisBubblePosition;

							bubble.SetTargetVisibility(true);
						}
						else
						{
							bubble.SetTargetVisibility(false);
						}
					}
					else
					{
						bubble.SetTargetVisibility(false);
					}
				}
			}
		}
	}

	private bool IsOnScreen(Vector3 worldPos)
	{
		Vector3 position = gameCamera.WorldToViewportPoint(worldPos);

		// In viewport space, z is the distance in world units in front of the camera, so bubbles
		// closer than 10 units are hidden.
		return position.x > 0 && position.x < 1 && position.y > 0 && position.y < 1 && position.z > BubblesMinDistInFrontOfCameraPlane;
	}

	private bool IsFarEnoughApart(Vector3 pos1, Vector3 pos2)
	{
		Vector3 relativePosition = pos1 - gameCameraTransform.position;
		Vector3 relativePosition2 = pos2 - gameCameraTransform.position;

		float angle = Vector3.Angle(relativePosition, relativePosition2);

		return angle > minAngleSeparation;
	}
}
