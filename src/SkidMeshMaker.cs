/*
 * For one wheel, while Emit is set, adds skid-mark quads to the shared SkidRenderer whenever the
 * ground contact point has moved far enough. It also randomly emits smoke and plays gravel
 * particles when a GravelEmitter exists. When Emit clears, the strip is broken by resetting the
 * stored edge points, and gravel is paused. The static flags switch trails and smoke for every
 * wheel.
 */
using UnityEngine;

public class SkidMeshMaker : MonoBehaviour {

	public float MinDistanceBetweenQuads = 0.40f;
	public float HalfWidth = 0.05f;
	public int EmitSmokeEveryNFrames = 8;
	public bool Emit;
	public static bool EnableSkidTrails = true;
	public static bool EnableSmoke = true;

	[HideInInspector]
	public bool EnableGravelIfAttached = true;

	private SkidRenderer skidRenderer;
	private ParticleSystem smokeTrailEmitter;
	private ParticleSystem gravelEmitter;
	private Vector3 prevCentre;
	private Vector3 prevLeft = Vector3.zero;
	private Vector3 prevRight = Vector3.zero;
	private float minDistSquared;
	private Rigidbody carBody;
	private Transform wheelTransform;
	private WheelScript wheelScript;

	void Start() {
		wheelTransform = GetComponent <Transform>();
		wheelScript = GetComponentInParent <WheelScript>();
		skidRenderer = GameObject.Find ("SkidRenderer").GetComponent <SkidRenderer> ();
		smokeTrailEmitter = wheelTransform.parent.FindSelfOrChild ("SmokeEmitter").GetComponent <ParticleSystem>();
		gravelEmitter = GetGravelEmitterOrNull();
		minDistSquared = MinDistanceBetweenQuads * MinDistanceBetweenQuads;
		carBody = wheelTransform.GetComponentInClosest<Rigidbody>();
	}

	void FixedUpdate () {
		if (Emit) {
			if (EnableSkidTrails) {
				Vector3 groundPosition = wheelScript.GetCurrentGroundContactWorldPosition ();
				Vector3 pointVelocity = carBody.GetPointVelocity (groundPosition);
				Vector3 offsetFromPrevCentre = groundPosition - prevCentre;
				// The threshold scales with time scale, so at timeScale 0.25 the squared limit is
				// 0.16 × 0.25 and quads are spaced 0.2 m apart.
				if (Vector3.SqrMagnitude (offsetFromPrevCentre) > minDistSquared * Time.timeScale) {
					// The stored centre is placed 1.3 spacings ahead of the contact point along
					// its velocity, scaled by the square root of time scale.
					prevCentre = (groundPosition) + (1.3f * MinDistanceBetweenQuads * Mathf.Sqrt(Time.timeScale) * Vector3.Normalize(pointVelocity));
					Vector3 newPerpendicularOffset = Vector3.Normalize (Vector3.Cross (offsetFromPrevCentre, Vector3.up)) * HalfWidth;
					Vector3 newLeft = prevCentre - newPerpendicularOffset;
					Vector3 newRight = prevCentre + newPerpendicularOffset;
					// Zero marks the start of a new strip, so the first quad has matching back and
					// front edges and zero length.
					if (prevLeft == Vector3.zero) {
						prevLeft = newLeft;
						prevRight = newRight;
					}
					skidRenderer.AddQuad (prevLeft, prevRight, newLeft, newRight);
					prevLeft = newLeft;
					prevRight = newRight;
				}
			}
			// Integer Random.Range excludes the upper bound, so smoke is emitted on one step in
			// EmitSmokeEveryNFrames on average, 1 in 8 by default.
			if (EnableSmoke && Random.Range (0, EmitSmokeEveryNFrames) < 1) {
				smokeTrailEmitter.Emit(1);
			}
			if (gravelEmitter != null && !gravelEmitter.isPlaying && EnableGravelIfAttached) {
				gravelEmitter.Play();
			}
		} else {
			prevLeft = prevRight = Vector3.zero;
			if (gravelEmitter != null && !gravelEmitter.isPaused) {
				gravelEmitter.Pause();
			}
		}
	}

	private ParticleSystem GetGravelEmitterOrNull() {
		Transform emitter = wheelTransform.parent.FindSelfOrChild ("GravelEmitter");
		if (emitter != null) {
			return emitter.GetComponent <ParticleSystem>();
		} else {
			return null;
		}
	}

}
