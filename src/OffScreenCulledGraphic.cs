/*
 * Tracks whether this graphic's screen rectangle lies entirely outside the screen, checking in
 * Awake and then about every quarter second. When the state changes, it sets IsCulled and calls
 * UpdateGeometry so the mesh is rebuilt.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A Graphic that is only active (i.e. drawn) when onscreen.
/// </summary>
public class OffScreenCulledGraphic : Graphic
{
	private const float recomputeCullingIntervalSeconds = 0.25f;

	public Camera UiCamera;
	private float nextRecomputeCullingTime;

	public bool IsCulled { get; private set; }

	protected override void Awake()
	{
		base.Awake();
		RecomputeCullingState();
	}

	private void Update()
	{
		if (Time.unscaledTime > nextRecomputeCullingTime)
		{
			RecomputeCullingState();
			// The random factor spreads checks between 0.1875 and 0.3125 seconds, which staggers
			// many instances across frames.
			nextRecomputeCullingTime = Time.unscaledTime + recomputeCullingIntervalSeconds * UnityEngine.Random.Range(0.75f, 1.25f);
		}
	}

	private void RecomputeCullingState()
	{
		Vector2 boundsMin, boundsMax;

		// Cull when entirely offscreen
		rectTransform.GetRectTransformScreenBounds(UiCamera, out boundsMin, out boundsMax);
		bool isCulled = (
					(boundsMax.x < 0f) ||
					(boundsMax.y < 0f) ||
					(boundsMin.x > Screen.width) ||
					(boundsMin.y > Screen.height)
					);

		if (isCulled != IsCulled)
		{
			IsCulled = isCulled;
			UpdateGeometry();
		}
	}
}
