/*
 * Shows a fading, bobbing arrow for the car that lies parallel to the terrain beneath it and turns
 * toward the target checkpoint. UpdateDesiredStates turns terrain samples and lap progress into a
 * desired rotation and angle. It runs on a repeating schedule and again on first reveal, and
 * Update eases the current values toward it. Toggle and ToggleInstant set the show flag and a fade
 * window that Update plays out. Update disables the renderer below 0.05 alpha and re-enables it,
 * with snapped orientation, when alpha rises again.
 */
using UnityEngine;

public class CarDirectionArrow : MonoBehaviour {
  // Part one: general behaviour and position params
  public LapProgressWatcher LapProgressWatcher;
  public Transform ArrowTurntable;
  public Transform ArrowMesh;

  // Part two: constants and params
  private const float MinArrowQuadDist = -3.25f;
  private const float MaxArrowQuadDist = -4.0f;

  private const float MaxArrowAlpha = 0.7f;
  private const float AlphaFadeTime = 0.45f;
  private const float AlphaFadeOutDelay = 0.25f;

  private const float ArrowQuadAnimationCyclesPerSec = 2.0f;  // Causes the quad to move downwards
  private const float TWO_PI_times_ArrowQuadAnimationCyclesPerSec = 2 * Mathf.PI * ArrowQuadAnimationCyclesPerSec;

  /// <summary>
  /// Peak tilt in degrees, split between the quad's x and y axes by the camera's heading.
  /// </summary>
  private const float BillboardingAngle = 15.0f;

  // Positions
  private float currentAngle;
  private Transform arrowTransform;
  private Quaternion desiredParallelToGroundRotation = Quaternion.identity;
  private Quaternion currentParallelToGroundRotation = Quaternion.identity;
  private Transform carTransform;
  private Transform cameraTransform;
  private Terrain terrain;
  private float desiredAngleToTargetCheckpoint;

  // Visibility
  private MeshRenderer arrowMeshRenderer;
  private Material arrowMeshMaterial;
  private bool isShowingArrow;
  private float alphaAtTimeOfLastStateChange;
  private float timeWhenAlphaLerpStarts;
  private float timeWhenAlphaLerpCompletes;
  private bool hasBeenToggled = false;

  private void Start() {
    this.arrowTransform = GetComponent<Transform>();
    this.carTransform = this.arrowTransform.GetComponentInClosest<CarScript>().transform;
    this.cameraTransform = Camera.main.transform;
    this.terrain = FindObjectOfType<SceneSetup>().Terrain;

    this.arrowMeshRenderer = ArrowMesh.GetComponent<MeshRenderer>();
    this.arrowMeshMaterial = this.arrowMeshRenderer.material;
    if (!this.hasBeenToggled) {
      SetArrowAlphaInstant(0.0f);
    }

    // Re-runs UpdateDesiredStates on a repeating schedule given 0.2; Update only eases toward
    // whatever it last produced.
    this.ScheduleRepeating("UpdateDesiredStates", 0.2f);
  }

  private void Update() {
    // Alpha transitioning
    if (Time.time < this.timeWhenAlphaLerpCompletes && Time.time > this.timeWhenAlphaLerpStarts) {
      float targetAlpha = this.isShowingArrow ? 1.0f : 0.0f;
      float alphaT = Mathf.InverseLerp(this.timeWhenAlphaLerpStarts, this.timeWhenAlphaLerpCompletes, Time.time);
      SetArrowAlphaInstant(Mathf.SmoothStep(this.alphaAtTimeOfLastStateChange, targetAlpha, alphaT));
    }

    // Below 0.05 alpha the renderer goes off and all orientation and bob work is skipped.
    if (this.arrowMeshMaterial.color.a < 0.05f) {
      if (this.arrowMeshRenderer.enabled) {
        this.arrowMeshRenderer.enabled = false;
      }
    } else {
      // A renderer that was off means the arrow is reappearing, so desired states are recomputed
      // and copied directly instead of eased from stale values.
      bool isShowingForFirstTime = !this.arrowMeshRenderer.enabled;
      if (isShowingForFirstTime) {
        this.arrowMeshRenderer.enabled = true;
        UpdateDesiredStates();
        this.currentParallelToGroundRotation = this.desiredParallelToGroundRotation;
        this.currentAngle = this.desiredAngleToTargetCheckpoint;
      } else {
        // ExpTween.Proportion turns the frame delta and AlphaFadeOutDelay into a blend fraction;
        // LerpAngle takes the short way round 360.
        this.currentParallelToGroundRotation = Quaternion.Lerp(this.currentParallelToGroundRotation, this.desiredParallelToGroundRotation, ExpTween.Proportion(Time.deltaTime, AlphaFadeOutDelay));
        this.currentAngle = Mathf.LerpAngle(this.currentAngle, this.desiredAngleToTargetCheckpoint, ExpTween.Proportion(Time.deltaTime, AlphaFadeOutDelay));
      }
      this.arrowTransform.rotation = this.currentParallelToGroundRotation;
      this.ArrowTurntable.localRotation = Quaternion.Euler(0f, 0f, this.currentAngle);

      // An angle of 0 gives Euler (15, 0, 180) and π/2 gives (0, 15, 180).
      var angleFromCameraToArrowXZ = SignedRadiansBetweenVectorsOnXZPlane(-this.ArrowTurntable.up, this.cameraTransform.forward);
      this.ArrowMesh.localRotation = Quaternion.Euler(BillboardingAngle * Mathf.Cos(angleFromCameraToArrowXZ), BillboardingAngle * Mathf.Sin(angleFromCameraToArrowXZ), 180.0f);

      var bobProportion = (Mathf.Sin(Time.time * TWO_PI_times_ArrowQuadAnimationCyclesPerSec) + 1.0f) / 2.0f;
      var localPosition = this.ArrowMesh.localPosition;
      localPosition.y = Mathf.Lerp(MinArrowQuadDist, MaxArrowQuadDist, bobProportion);
      this.ArrowMesh.localPosition = localPosition;
    }
  }

  /// <summary>
  /// Fade-in starts now from the current material alpha. Fade-out waits AlphaFadeOutDelay and
  /// starts from MaxArrowAlpha. Repeating the same value leaves a running fade untouched.
  /// </summary>
  public void Toggle(bool shouldShow) {
    // Only transition for changes
    if (shouldShow != this.isShowingArrow) {
      this.hasBeenToggled = true;
      this.isShowingArrow = shouldShow;
      this.alphaAtTimeOfLastStateChange = shouldShow ? this.arrowMeshMaterial.color.a : MaxArrowAlpha;
      this.timeWhenAlphaLerpStarts = Time.time + (shouldShow ? 0f : AlphaFadeOutDelay);
      this.timeWhenAlphaLerpCompletes = this.timeWhenAlphaLerpStarts + AlphaFadeTime;
    }
  }

  public void ToggleInstant(bool shouldShow) {
    // Only transition for changes
    if (shouldShow != this.isShowingArrow) {
      this.hasBeenToggled = true;
      this.isShowingArrow = shouldShow;
      this.timeWhenAlphaLerpStarts = 0.0f;
      this.timeWhenAlphaLerpCompletes = 0.0f;
      SetArrowAlphaInstant(shouldShow ? MaxArrowAlpha : 0.0f);
    }
  }

  /// <summary>
  /// newAlpha is a 0..1 proportion scaled by MaxArrowAlpha: 1 stores 0.7 and 0.5 stores 0.35.
  /// </summary>
  private void SetArrowAlphaInstant(float newAlpha) {
    var color = this.arrowMeshMaterial.color;
    color.a = newAlpha * MaxArrowAlpha;
    this.arrowMeshMaterial.color = color;
  }

  /// <summary>
  /// Samples terrain height at the car and one unit along +x and +z, giving two tangents whose
  /// cross product is the surface normal; flat ground gives straight up.
  /// </summary>
  private void UpdateDesiredStates() {
    float heightAlongMidPlane = this.terrain.SampleHeight(this.carTransform.position);
    float deltaXAlongTerrain = this.terrain.SampleHeight(this.carTransform.position + Vector3.right) - heightAlongMidPlane;
    float deltaZAlongTerrain = this.terrain.SampleHeight(this.carTransform.position + Vector3.forward) - heightAlongMidPlane;

    var xAxisAlongTerrain = Vector3.right + Vector3.up * deltaXAlongTerrain;
    var zAxisAlongTerrain = Vector3.forward + Vector3.up * deltaZAlongTerrain;
    var normalOfTerrainPlane = Vector3.Cross(zAxisAlongTerrain, xAxisAlongTerrain).normalized;

    // A 90 degree turn about x, then yaw and pitch by the arctangents of the normal's x and z; on
    // flat ground only the first turn remains.
    this.desiredParallelToGroundRotation = Quaternion.AngleAxis(90.0f, Vector3.right);
    this.desiredParallelToGroundRotation *= Quaternion.AngleAxis(-Mathf.Atan(normalOfTerrainPlane.x) * Mathf.Rad2Deg, Vector3.up);
    this.desiredParallelToGroundRotation *= Quaternion.AngleAxis(Mathf.Atan(normalOfTerrainPlane.z) * Mathf.Rad2Deg, Vector3.right);

    this.desiredAngleToTargetCheckpoint = this.LapProgressWatcher.GetAngleToTargetCheckpoint() - 180.0f;  // Subtract 180 so that the tip of the arrow points down towards 0,-1 instead of up
  }

  /// <summary>
  /// The difference of the two XZ headings is not wrapped, so it spans -2π to 2π; the caller uses
  /// it only through sine and cosine, where the extra turn has no effect.
  /// </summary>
  private float SignedRadiansBetweenVectorsOnXZPlane(Vector3 vec1, Vector3 vec2) {
    // Assumes the given vectors are normalized
    var fromVec1 = new Vector3(vec1.x, 0.0f, vec1.z);
    var fromVec2 = new Vector3(vec2.x, 0.0f, vec2.z);

    var angleOfVec2 = Mathf.Atan2(fromVec2.z, fromVec2.x);
    var angleOfVec1 = Mathf.Atan2(fromVec1.z, fromVec1.x);
    return angleOfVec2 - angleOfVec1;
  }

}
