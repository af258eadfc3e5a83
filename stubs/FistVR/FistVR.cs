// Stand-in for the game's own assembly (namespace FistVR): the held objects and the player's hands,
// the mixture flipper, core sounds, damageable and ignitable objects and the game's fire. Written
// from the calls in src/, not the game's code. A host sets what the player does (IsHeld, m_hand,
// TriggerFloat, m_isLargeAperture).
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    /// <summary>The player's hand, as the held objects see it.</summary>
    public class PlayerHand
    {
        public HandInput Input = new HandInput();
    }

    public class HandInput
    {
        public float TriggerFloat;
    }

    /// <summary>Anything the player can hold.</summary>
    public class Holdable : MonoBehaviour
    {
        public bool IsHeld;
        public PlayerHand m_hand;
    }

    public class FVRPhysicalObject : Holdable
    {
        public void SetAllCollidersToLayer(bool triggersToo, string layerName)
        {
            foreach (var c in GetComponentsInChildren<Collider>(true))
                if (triggersToo || !c.isTrigger) c.gameObject.layer = LayerMask.NameToLayer(layerName);
        }
    }

    public class FVRAlternateGrip : Holdable { }

    public class AR15HandleSightFlipper : MonoBehaviour
    {
        public bool m_isLargeAperture;
    }

    public class AudioEvent { }

    public enum FVRPooledAudioType { GenericClose }

    public static class SM
    {
        /// <summary>Every core sound asked for, with where.</summary>
        public static readonly List<(FVRPooledAudioType type, AudioEvent sound, Vector3 position)> Played = new List<(FVRPooledAudioType, AudioEvent, Vector3)>();

        public static void PlayCoreSound(FVRPooledAudioType type, AudioEvent sound, Vector3 position) => Played.Add((type, sound, position));
    }

    public interface IFVRDamageable { }

    /// <summary>An object that takes damage.</summary>
    public class Damageable : MonoBehaviour, IFVRDamageable { }

    /// <summary>An object that can burn; its fire goes out after BurnTime seconds.</summary>
    public class FVRIgnitable : MonoBehaviour
    {
        public float IgnitionThreshold = 1, BurnTime = 5;
        public bool DamagesSelf = true, Igniteable = true;
        public Transform SpawnPoint;
        float fireLeft;
        GameObject fire;

        public bool IsOnFire() => fireLeft > 0;
        public bool IsIgniteable() => Igniteable;
        public Transform GetSpawnPos() => SpawnPoint != null ? SpawnPoint : transform;

        internal void Light()
        {
            fireLeft = BurnTime;
            fire = new GameObject("Fire");
            fire.transform.SetParent(GetSpawnPos(), false);
            fire.AddComponent<ParticleSystem>().Play();
        }

        void Update()
        {
            if (fireLeft <= 0) return;
            fireLeft -= Time.deltaTime;
            if (fireLeft <= 0) Destroy(fire);
        }
    }

    /// <summary>The game's effects: fire.</summary>
    public static class FXM
    {
        /// <summary>Sets an igniteable target that is not burning on fire, when the heat reaches its
        /// threshold, and spawns the fire's particle system under its spawn point.</summary>
        public static void Ignite(FVRIgnitable target, float heat)
        {
            if (target.IsIgniteable() && !target.IsOnFire() && heat >= target.IgnitionThreshold) target.Light();
        }
    }
}
