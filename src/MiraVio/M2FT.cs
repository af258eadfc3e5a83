/*
 * Drives a two-handled sprayer each fixed step. A selector switches between a short mode (0.25 s
 * bursts, cap 100) and a long mode (1.5 s bursts, cap 500), moving the emission port and easing
 * the emitter's lifetime and burn duration. A quantity drains while emitting and refills while
 * idle. The main handle's trigger at 0.8 or more turns the safety off; the second grip's trigger
 * at 0.75 or more then plays a short pre-spray and starts emitting until the burst time or the
 * quantity runs out. Letting go of either hand or easing either trigger stops audio and resets the
 * burst. The gun and this component destroy each other.
 */
using BepInEx;
using UnityEngine;
using System;
using OtherLoader;
using Random = UnityEngine.Random;
using HarmonyLib;
using FistVR;

namespace MiraVio
{
    public class M2FT : MonoBehaviour
    {
        public AudioEvent click;
        public Transform mix1;
        public Transform mix2;
        /// <summary>
        /// Takes the local position and rotation of mix1 or mix2 each step, depending on the
        /// selector.
        /// </summary>
        public GameObject portStart;
        public global::M2FT.FluidEmitter FE;
        public float S1Rot = 15;
        public float S2Rot = 15;
        /// <summary>
        /// Pre-spray countdown in seconds; every reset puts it back to 0.05, so emission starts
        /// about 0.05 s after a pull with the safety off.
        /// </summary>
        public float cd=0.05f;

        /// <summary>
        /// Drains at 200 per second while emitting and refills at recover per second otherwise,
        /// clamped to quantitytar.
        /// </summary>
        public float quantity=100;
        public float quantitytar=100;
        public float min=10;

        /// <summary>
        /// Seconds of emission left in the current pull; it is reset to bursttar whenever the pull
        /// ends, the safety comes on or a hand lets go.
        /// </summary>
        public float burst=0.25f;
        /// <summary>
        /// Burst length for the current mode, also used to detect a mode change: 0.25 means the
        /// short mode is applied, 1.5 the long one.
        /// </summary>
        public float bursttar=0.25f;
        public float recover=50;
        public FVRPhysicalObject Gun;
        public FVRAlternateGrip Grip;
        public GameObject Trigger;
        public GameObject Safety1;
        public GameObject Safety2;
        /// <summary>
        /// Written by the main-handle block later in each step, so the grip logic reads the
        /// previous step's value.
        /// </summary>
        public bool SafetyOff;
        public AudioSource Spray;
        public AudioSource PreSpray;
        public AudioSource start;
        public AudioEvent end;
        /// <summary>
        /// Latched at quantity 0 or below and cleared only when refilling pushes quantity past its
        /// cap. After running dry, the sprayer waits for a full refill: 2 s in the short mode (100
        /// at 50/s), 5 s in the long mode (500 at 100/s).
        /// </summary>
        public bool empty;
        /// <summary>
        /// Marks that the emitter was switched on for this pull, so the start sound plays once per
        /// pull.
        /// </summary>
        public bool Shot;
        /// <summary>
        /// m_isLargeAperture selects the mode: true gives the short mode, false the long one.
        /// </summary>
        public AR15HandleSightFlipper mix;

        void OnDestroy()
        {
            // Removing this controller takes the gun object with it; FixedUpdate does the reverse
            // when the gun is gone.
            if (Gun != null)
            {
                UnityEngine.Object.Destroy(Gun.gameObject);
            }
        }
        /// <summary>
        /// Inside FixedUpdate, Time.deltaTime returns the fixed step, so every rate below is per
        /// second of simulation.
        /// </summary>
        void FixedUpdate()
        {
            if(mix.m_isLargeAperture)
            {
                // Mode values are written only when bursttar differs, so the click plays once per
                // switch. Quantity is not refilled; a lower cap clamps it later in this same step.
                if(bursttar!=0.25f)
                {
                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, click, portStart.transform.position);
                    quantitytar=100;
                    bursttar=0.25f;
                    recover=50;

                }
                // Eases lifetime toward 5 and burn duration toward 4.5 by deltaTime*5 per step;
                // with a 0.02 s step, that closes 10% of the gap each time.
                FE.world.lifetime=Mathf.Lerp(FE.world.lifetime,5,Time.deltaTime*5);
                FE.world.burnDuration=Mathf.Lerp(FE.world.burnDuration,4.5f,Time.deltaTime*5);
                portStart.transform.localEulerAngles=mix1.localEulerAngles;
                portStart.transform.localPosition=mix1.localPosition;
            }
            if(!mix.m_isLargeAperture)
            {
                if(bursttar!=1.5f)
                {
                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, click, portStart.transform.position);
                    quantitytar=500;
                    bursttar=1.5f;
                    recover=100;
                }
                    // The same easing, toward the shorter values of 1 and 0.5.
                    FE.world.lifetime=Mathf.Lerp(FE.world.lifetime,1,Time.deltaTime*5);
                    FE.world.burnDuration=Mathf.Lerp(FE.world.burnDuration,0.5f,Time.deltaTime*5);
                    portStart.transform.localEulerAngles=mix2.localEulerAngles;
                    portStart.transform.localPosition=mix2.localPosition;
            }

            if(Gun==null)
            {
                Destroy(gameObject);
                return;
            }
            // Runs every step, so any reparenting or layer change made to the gun elsewhere lasts
            // at most until the next fixed update.
            Gun.gameObject.transform.SetParent(null);
            Gun.SetAllCollidersToLayer(false, "Default");
            if(FE.emitting==true)
            {
                // Example: a full 100 lasts 0.5 s at 200/s, longer than the 0.25 s short burst; a
                // full 500 lasts 2.5 s against a 1.5 s burst.
                burst-=Time.deltaTime;
                quantity-=Time.deltaTime*200;
            }
            if(FE.emitting==false)
            {
                quantity+=Time.deltaTime*recover;
            }
            // This is the only place empty clears, once quantity climbs back over the cap.
            if(quantity>quantitytar)
            {
                empty=false;
                quantity=quantitytar;
            }
            if(quantity<=0)
            {
                    empty=true;
            }
            if(Grip.IsHeld)
            {
                // The trigger model eases its x rotation toward 15 degrees times the pull (0 to
                // 1).
                Trigger.transform.localEulerAngles=new Vector3(Mathf.Lerp(Trigger.transform.localEulerAngles.x,15*Grip.m_hand.Input.TriggerFloat,Time.deltaTime*15),0,0);
                if(Grip.m_hand.Input.TriggerFloat>=0.75f)
                {
                    if (SafetyOff==true)
                    {
                        if (empty==false)
                        {
                            // Burst used up: emission stops, but burst stays at zero, so nothing
                            // restarts until the pull ends and burst is reset.
                            if (burst<=0)
                            {
                                if (PreSpray.isPlaying==true)
                                {
                                    PreSpray.Stop();
                                }
                                // The end sound plays only if the Spray loop was running, so each
                                // spray ends with one end sound and later resets stay silent.
                                if (Spray.isPlaying==true)
                                {
                                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, end, FE.gameObject.transform.position);
                                    Spray.Stop();
                                }
                                cd=0.05f;
                                FE.emitting = false;
                                FE.burning = false;
                                Shot = false;
                            }
                            if(burst>0)
                            {
                                // Pre-spray phase: PreSpray plays while cd counts down from 0.05.
                                if (cd>0)
                                {
                                    if (PreSpray.isPlaying==false)
                                    {
                                        PreSpray.Play();
                                    }
                                    if (Spray.isPlaying==true)
                                    {
                                        SM.PlayCoreSound(FVRPooledAudioType.GenericClose, end, FE.gameObject.transform.position);
                                        Spray.Stop();
                                    }
                                    cd-=Time.deltaTime;
                                }
                                if (cd<=0)
                                {
                                    if (PreSpray.isPlaying==true)
                                    {
                                        PreSpray.Stop();
                                    }
                                    // First step after the countdown: turns the emitter on and
                                    // plays the start sound once. Burning turns on when the Spray
                                    // loop starts.
                                    if (Shot==false)
                                    {
                                        FE.emitting = true;
                                        start.Play();
                                        Shot = true;
                                    }
                                    if(Shot==true)
                                    {
                                        if(Spray.isPlaying==false)
                                        {
                                            Spray.Play();
                                            cd=0f;
                                            FE.burning = true;
                                        }
                                    }
                                }
                            }
                        }
                        // Out of quantity: stops and resets like a release; firing again waits for
                        // empty to clear.
                        if(empty==true)
                        {
                                if (PreSpray.isPlaying==true)
                                {
                                    PreSpray.Stop();
                                }
                                if (Spray.isPlaying==true)
                                {
                                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, end, FE.gameObject.transform.position);
                                    Spray.Stop();
                                }
                                cd=0.05f;
                                burst=bursttar;
                                FE.emitting = false;
                                FE.burning = false;
                                Shot = false;
                        }
                    }
                    // With the safety on, a pulled grip trigger only keeps everything stopped and
                    // reset.
                    if (SafetyOff==false)
                    {
                                if (PreSpray.isPlaying==true)
                                {
                                    PreSpray.Stop();
                                }
                                if (Spray.isPlaying==true)
                                {
                                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, end, FE.gameObject.transform.position);
                                    Spray.Stop();
                                }
                                cd=0.05f;
                                burst=bursttar;
                                Shot = false;
                                FE.emitting = false;
                                FE.burning = false;
                    }
                }
                // Below 0.75 the pull ends, and burst refills to bursttar for the next pull.
                if(Grip.m_hand.Input.TriggerFloat<0.75)
                {
                                if (PreSpray.isPlaying==true)
                                {
                                    PreSpray.Stop();
                                }
                                if (Spray.isPlaying==true)
                                {
                                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, end, FE.gameObject.transform.position);
                                    Spray.Stop();
                                }
                                cd=0.05f;
                                burst=bursttar;
                                Shot = false;
                                FE.emitting = false;
                                FE.burning = false;
                }
            }
            // Letting go of the grip resets the same way and eases the trigger model back to 0.
            if(!Grip.IsHeld)
            {
                                if (PreSpray.isPlaying==true)
                                {
                                    PreSpray.Stop();
                                }
                                if (Spray.isPlaying==true)
                                {
                                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, end, FE.gameObject.transform.position);
                                    Spray.Stop();
                                }
                                cd=0.05f;
                                burst=bursttar;
                                Shot = false;
                                FE.emitting = false;
                                FE.burning = false;
                Trigger.transform.localEulerAngles=new Vector3(Mathf.Lerp(Trigger.transform.localEulerAngles.x,0,Time.deltaTime*15),0,0);
            }
            // The main handle's trigger at 0.8 or more turns the safety off; the grip logic reads
            // this on the next step.
            if(Gun.IsHeld)
            {
                if(Gun.m_hand.Input.TriggerFloat>=0.8f)
                {
                    SafetyOff=true;
                }
                // Easing off the main trigger turns the safety back on and stops any spray at
                // once.
                if(Gun.m_hand.Input.TriggerFloat<0.8f)
                {
                                if (PreSpray.isPlaying==true)
                                {
                                    PreSpray.Stop();
                                }
                                if (Spray.isPlaying==true)
                                {
                                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, end, FE.gameObject.transform.position);
                                    Spray.Stop();
                                }
                    SafetyOff=false;
                                cd=0.05f;
                                burst=bursttar;
                                Shot = false;
                                FE.emitting = false;
                                FE.burning = false;
                }
                // Safety1 swings to 15 degrees while the handle is held; Safety2 follows the main
                // trigger's pull.
                Safety1.transform.localEulerAngles=new Vector3(Mathf.Lerp(Safety1.transform.localEulerAngles.x,15,Time.deltaTime*15),0,0);
                Safety2.transform.localEulerAngles=new Vector3(Mathf.Lerp(Safety2.transform.localEulerAngles.x,15*Gun.m_hand.Input.TriggerFloat,Time.deltaTime*15),0,0);
            }
            // Letting go of the main handle turns the safety back on, stops everything and eases
            // both safety models back to 0.
            if(!Gun.IsHeld)
            {
                                if (PreSpray.isPlaying==true)
                                {
                                    PreSpray.Stop();
                                }
                                if (Spray.isPlaying==true)
                                {
                                    SM.PlayCoreSound(FVRPooledAudioType.GenericClose, end, FE.gameObject.transform.position);
                                    Spray.Stop();
                                }
                SafetyOff=false;
                                cd=0.05f;
                                burst=bursttar;
                                Shot = false;
                                FE.emitting = false;
                                FE.burning = false;
                Safety1.transform.localEulerAngles=new Vector3(Mathf.Lerp(Safety1.transform.localEulerAngles.x,0,Time.deltaTime*15),0,0);
                Safety2.transform.localEulerAngles=new Vector3(Mathf.Lerp(Safety2.transform.localEulerAngles.x,0,Time.deltaTime*15),0,0);
            }
        }
    }
}
