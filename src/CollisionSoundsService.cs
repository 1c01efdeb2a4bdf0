/*
 * Plays impact sounds for cars. Wheel landings use one clip scaled by hit force. Chassis hits pick
 * a clip from a per-tag list by matching a target loudness to each sound's Impact. Chassis sounds
 * are rate-limited through one shared timestamp, and both kinds are muted while the replay
 * recorder scrubs its timeline or when GlobalEnableCollisionSounds is off. Start must run before
 * either play method, since it finds the tag cache and builds the lists.
 */
using System;
using System.Collections.Generic;
using LinqUtils;
using UnityEngine;

public class CollisionSoundsService : MonoBehaviour
{
    private const float ClipSelectionStdDev = 0.1f;

    /// <summary>
    /// Measured in unscaled time, so slow motion or a paused time scale doesn't stretch the gap
    /// between chassis sounds.
    /// </summary>
    private const float MinUnscaledTimeBetweenChassisCollisionSounds = 0.2f;
    public static bool GlobalEnableCollisionSounds = true;

    public Sound[] Sounds;
    public AudioClip WheelHitGroundClip;
    private GameObjectToTagCache gameObjectToTagCache;
    private float unscaledTimeOfLastChassisCollision;
    private ReplayRecorder replayRecorder;
    private Dictionary<string, List<Sound>> sortedClipsByTag;

    void Start()
    {
        gameObjectToTagCache = FindObjectOfType<GameObjectToTagCache>();

        if (gameObjectToTagCache == null)
        {
            throw new System.InvalidProgramException("gameObjectToTagCache is missing");
        }

        sortedClipsByTag = new Dictionary<string, List<Sound>>
        {
            { "Car", MakeSortedListOfClips(AllowedMaterials.MetalOrRock ) },
            { "Scenery:SolidMetal", MakeSortedListOfClips(AllowedMaterials.MetalOrRock ) },
            { "Scenery:HollowMetal", MakeSortedListOfClips(AllowedMaterials.Hollow ) },
            { "Scenery:Rock", MakeSortedListOfClips(AllowedMaterials.MetalOrRock ) },
            { "Scenery:SoftBlock", MakeSortedListOfClips(AllowedMaterials.Hollow ) },
            { "Scenery:HardWood", MakeSortedListOfClips(AllowedMaterials.Wood ) },
            { "Scenery:SoftWood", MakeSortedListOfClips(AllowedMaterials.Wood ) },
            { "Scenery:Tree", MakeSortedListOfClips(AllowedMaterials.Wood ) },
        };

        replayRecorder = FindObjectOfType<ReplayRecorder>();
    }

    private List<Sound> MakeSortedListOfClips(AllowedMaterials matchingMaterial)
    {
        // A sound qualifies if its flags include the requested material, even when other flags are
        // also set. The binary search later expects each list in ascending Impact order.
        return Sounds.Where(x => (x.AllowedMaterials & matchingMaterial) == matchingMaterial).ToList();
    }

    public void PlaySoundForWheelCollision(AudioSource audioSource, WheelHit hit) 
    {
        var isScrubbingTimeline = replayRecorder != null && replayRecorder.IsScrubbingTimeline;
        var playSound = GlobalEnableCollisionSounds && !isScrubbingTimeline;
        if (playSound)
        {
            // A force of 12500 gives volume 0.5; 25000 or more plays at full volume.
            var volume = Mathf.Clamp01(hit.force/25000);
            audioSource.pitch = 1f + UnityEngine.Random.Range(-0.30f, 0.3f);
            audioSource.PlayOneShot(WheelHitGroundClip, volume);
        }
    }

    public void PlaySoundForChassisCollision(AudioSource audioSource, Collision collision)
    {
        var isScrubbingTimeline = replayRecorder != null && replayRecorder.IsScrubbingTimeline;
        var timeSinceLastCollision = Time.unscaledTime - unscaledTimeOfLastChassisCollision;
        // There is one timestamp per service, so a hit on any car blocks chassis sounds from every
        // car for 0.2 seconds.
        var playSound = GlobalEnableCollisionSounds && timeSinceLastCollision > MinUnscaledTimeBetweenChassisCollisionSounds && !isScrubbingTimeline;
        if (playSound)
        {
            // The timestamp is set before the tag lookup, so a hit on an object whose tag has no
            // list still starts the cooldown without playing anything.
            unscaledTimeOfLastChassisCollision = Time.unscaledTime;

            var colliderTag = gameObjectToTagCache.GetTagForGameObject(collision.gameObject);
            List<Sound> eligibleSounds;
            if (sortedClipsByTag.TryGetValue(colliderTag, out eligibleSounds))
            {
                // Only the first contact's normal is used. A closing speed of 35 gives volume 0.5,
                // and 70 or more gives 1.
                var closingSpeed = Vector3.Dot(collision.contacts[0].normal, collision.relativeVelocity);
                var volume = Mathf.Clamp01(closingSpeed / 70.0f);
                var desiredImpact = NumericUtils.ThreadUnsafeRandomNormallyDistributed(volume, ClipSelectionStdDev);
                var selectedSound = FindClosestToSpecifiedImpact(eligibleSounds, desiredImpact);

                // Divides by the clip's own Impact to bring it to the target loudness; a clip with
                // Impact 0 is scaled by the target loudness alone.
                var finalVolume = selectedSound.Impact > 0
                    ? selectedSound.Volume * volume / selectedSound.Impact
                    : selectedSound.Volume * volume;
                // Pitch varies by up to 0.2 either side of 1, so it falls between 0.8 and 1.2.
                var pitchVariation = 0.4f;
                audioSource.pitch = 1f + UnityEngine.Random.Range(-pitchVariation/2, pitchVariation/2);
                audioSource.PlayOneShot(selectedSound.AudioClip, finalVolume);
            }
        }
    }

    [Flags]
    public enum AllowedMaterials
    {
        MetalOrRock = 1,
        Wood = 2,
        Hollow = 4
    }

    [Serializable]
    public struct Sound
    {
        public float Impact;
        public AudioClip AudioClip;
        public float Volume;
        public AllowedMaterials AllowedMaterials;
    }

    // Binary search as a single downwards step at a time was too slow
    private Sound FindClosestToSpecifiedImpact(List<Sound> candidates, float desiredImpact)
    {
        var searchBottom = 0;
        var searchTop = candidates.Count - 1;

        while (searchBottom <= searchTop)
        {
            var searchMid = searchBottom + (searchTop - searchBottom) / 2;
            var valueAtSearchMid = candidates[searchMid].Impact;
            if (valueAtSearchMid > desiredImpact)
            {
                searchTop = searchMid - 1;
            }
            else if (valueAtSearchMid < desiredImpact)
            {
                searchBottom = searchMid + 1;
            }
            else
            {
                // Exact match
                return candidates[searchMid];
            }
        }

        // A target below every Impact returns the first sound, and a target above every Impact
        // returns the last.
        if (searchBottom < 1)
            return candidates[0];

        if (searchBottom >= candidates.Count)
            return candidates[candidates.Count-1];
        
        // If we've reached here, we didn't find an exact match  => position indicated by bottom is the first higher value & it is >= 1
        // Return whichever of the two candidates is closer
        var lowerSound = candidates[searchBottom-1];
        var higherSound = candidates[searchBottom];
        var impactDifferenceFromLower = Math.Abs(lowerSound.Impact - desiredImpact);
        var impactDifferenceFromHigher = Math.Abs(higherSound.Impact - desiredImpact);
        return impactDifferenceFromHigher < impactDifferenceFromLower ? higherSound : lowerSound;
    }

    public void SortSoundsForEditor()
    {
        Array.Sort(Sounds, (a, b) => a.Impact < b.Impact ? -1 : a.Impact > b.Impact ? 1 : 0);
        Sounds = Sounds.Where(x => x.AudioClip != null).ToArray();
        for (var i = 0; i < Sounds.Length; i++)
        {
            // Reassigns Impact evenly from 0 to 1 by sorted position, rounded to three decimals;
            // five sounds get 0, 0.25, 0.5, 0.75 and 1. Sorting happens before null clips are
            // dropped, so the remaining clips keep their order.
            Sounds[i].Impact = Mathf.Round(((i*1000.0f)/(Sounds.Length-1))) / 1000.0f;
        }
    }
}
