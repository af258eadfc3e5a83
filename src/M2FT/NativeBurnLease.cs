/*
 * Holds a temporary change to an ignitable's self-damage flag. After Release clears the marker
 * particles, each frame it waits until the target stops burning, then restores the saved flag and
 * destroys itself.
 */
using FistVR;
using UnityEngine;

namespace M2FT
{
    public sealed class NativeBurnLease : MonoBehaviour
    {
        public FVRIgnitable target;
        public ParticleSystem marker;
        public bool originalSelfDamage;
        private bool released;

        public void Release()
        {
            released = true;
            if (marker != null) marker.Clear();
        }

        void Update()
        {
            if (target == null) { Destroy(gameObject); return; }
            if (!released || target.IsOnFire()) return;
            target.DamagesSelf = originalSelfDamage;
            Destroy(gameObject);
        }
    }
}
