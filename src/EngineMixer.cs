using UnityEngine;

/// <summary>
/// Mixes a car's engine loops, each recorded at one engine speed: the two loops either side of the
/// current RPM are crossfaded, and each is pitched so that it plays at the current RPM.
/// </summary>
public class EngineMixer : MonoBehaviour
{
	/// <summary>
	/// Ordered by rising RecordedRpms; both arrays have one entry per loop.
	/// </summary>
	public AudioSource[] EngineLoops;
	public float[] RecordedRpms;

	/// <summary>
	/// The car has already folded the clutch engagement into the volume, so only RPM and volume
	/// shape the mix.
	/// </summary>
	public void SetEngineProperties(float engineRpm, float clutchEngagement, float volume)
	{
		// Index of the highest loop recorded at or below the current RPM (0 below the first).
		int lower = 0;
		while (lower < RecordedRpms.Length - 1 && RecordedRpms[lower + 1] <= engineRpm)
			lower++;
		int upper = Mathf.Min(lower + 1, RecordedRpms.Length - 1);

		// Crossfade from the lower to the upper loop across the gap between their RPMs; e.g. 3000
		// RPM between loops at 2000 and 4000 plays both at half volume.
		float upperWeight = (upper == lower) ? 0 : Mathf.InverseLerp(RecordedRpms[lower], RecordedRpms[upper], engineRpm);

		for (int i = 0; i < EngineLoops.Length; i++)
		{
			float weight = (i == lower) ? 1 - upperWeight : (i == upper) ? upperWeight : 0;
			EngineLoops[i].volume = weight * volume;
			EngineLoops[i].pitch = engineRpm / RecordedRpms[i];
		}
	}
}
