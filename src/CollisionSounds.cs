/*
 * Forwards wheel and chassis collision sounds to a CollisionSoundsService cloned from a prefab
 * under this object, and plays them through this object's AudioSource.
 */
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class CollisionSounds : MonoBehaviour {

    public CollisionSoundsService CollisionSoundsServicePrefab;

    private AudioSource audioSource;
    private CollisionSoundsService collisionSoundsServiceInstance;

    private void Start() {
        audioSource = GetComponent<AudioSource>();

        // The service exists only after Start, so both play methods must not be called before
        // Start has run.
        CollisionSoundsService collisionSoundsServiceTemplateInstance = Instantiate(CollisionSoundsServicePrefab);
        collisionSoundsServiceTemplateInstance.transform.parent = transform;
        collisionSoundsServiceInstance = collisionSoundsServiceTemplateInstance.GetComponent<CollisionSoundsService>();
    }

    public void PlaySoundForWheelCollision(WheelHit hit) {
        collisionSoundsServiceInstance.PlaySoundForWheelCollision(audioSource, hit);
    }

    public void PlaySoundForChassisCollision(Collision collision) {
        collisionSoundsServiceInstance.PlaySoundForChassisCollision(audioSource, collision);
    }
}
