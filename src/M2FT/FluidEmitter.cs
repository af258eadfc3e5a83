/*
 * Feeds fluid particles into a FluidWorld at a steady rate on each physics step, aimed within a
 * cone around local forward and optionally carrying a rigidbody's velocity. A fractional
 * accumulator carries partial particles from one step to the next.
 */
using UnityEngine;

namespace M2FT
{ public sealed class FluidEmitter:MonoBehaviour
  { public bool emitting=true; public FluidWorld world; public float particlesPerSecond=80f,speed=8f; [Range(0f,45f)] public float spread=6f; public bool burning;
    [Tooltip("Smooth spread direction over time to maintain a coherent jet.")] public bool coherentStream=true;
    public Rigidbody inheritVelocity; float remainder;
    public void SetEmitting(bool value){emitting=value;}
    /// <summary>
    /// Clearing the remainder while idle stops a restart from emitting a burst of leftover
    /// particles.
    /// </summary>
    void FixedUpdate(){ if(!emitting||world==null){remainder=0; return;}
      // At 80 per second with a 0.02 step there are 1.6 per step: one particle leaves 0.6, then
      // 2.2 emits two and leaves 0.2. Beyond 256 per step, the excess is dropped.
      remainder+=Mathf.Clamp(particlesPerSecond,0f,2000f)*Time.fixedDeltaTime; int n=Mathf.Min(256,Mathf.FloorToInt(remainder)); remainder-=Mathf.Floor(remainder);
      for(int i=0;i<n;i++)
      { Vector2 lateral=coherentStream?new Vector2(Mathf.PerlinNoise(Time.time*2.5f,.17f)*2f-1f,Mathf.PerlinNoise(.73f,Time.time*2.5f)*2f-1f):Random.insideUnitCircle;
        // Scaling by tan(spread) bends a unit-forward direction by up to spread degrees per axis.
        // For example, 6 degrees gives about 0.105.
        lateral*=Mathf.Tan(spread*Mathf.Deg2Rad); Vector3 d=transform.TransformDirection(new Vector3(lateral.x,lateral.y,1f).normalized)*speed;
        if(inheritVelocity!=null)d+=inheritVelocity.GetPointVelocity(transform.position); world.Emit(transform.position,d,burning,transform.forward); }
    }
  }
}
