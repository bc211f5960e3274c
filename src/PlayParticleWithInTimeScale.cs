using UnityEngine;

/// <summary>
/// Marks an effect that plays in unscaled time; AutoDestroy looks for it.
/// </summary>
public class PlayParticleWithInTimeScale : MonoBehaviour
{
}
