/*
 * Sometimes honks the horn when something enters the truck's trigger: at most one attempt per five
 * unscaled seconds, with a 20% chance, and only if the other object is more than 20 units ahead on
 * the truck's local z axis.
 */
using UnityEngine;

public class TruckScript : MonoBehaviour {
        public AudioSource Horn;
        private float timeWhenLastConsideredHonkingHorn;
        private void OnTriggerEnter(Collider other) {
            float timeSinceLastConsidered = Time.unscaledTime - timeWhenLastConsideredHonkingHorn;
            if (timeSinceLastConsidered > 5f) {
                // The timer restarts on every attempt, even when the roll or the distance check
                // fails.
                timeWhenLastConsideredHonkingHorn = Time.unscaledTime;
                if (Random.value < 0.2f && transform.InverseTransformPoint(other.transform.position).z > 20f) {
                    Horn.Play();
                }
            }
        }
}
