using UnityEngine;

/// <summary>
/// Marks a weather particle system (rain, snow, dust) carried under the main camera, so the quality
/// menu can find those systems, including switched-off ones, and toggle them.
/// </summary>
public class WeatherParticles : MonoBehaviour
{
}
