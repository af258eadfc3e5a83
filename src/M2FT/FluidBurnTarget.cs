/*
 * Sets native FVR ignitable objects on fire and tracks each burning one with a component that
 * removes itself once the fire ends. Ignite walks up from the hit collider to a damageable,
 * ignitable parent and calls FXM.Ignite. It snapshots particle systems under the spawn point
 * before and after ignition, so only systems the ignition created as direct children get a cube
 * fire visual.
 */
using UnityEngine;

namespace M2FT
{ public sealed class FluidBurnTarget:MonoBehaviour
  { FistVR.FVRIgnitable native;
    public bool IsBurning{get{return native!=null&&native.IsOnFire();}}
    public static FluidBurnTarget Ignite(Collider collider,Vector3 point,Vector3 normal,FluidWorld source,float unusedDuration)
    { if(source.IsIgnored(collider))return null;
      // Only damageable FVR parts may receive native fuel/ignite/damage state and particles.
      if(collider.GetComponentInParent<FistVR.IFVRDamageable>()==null)return null;
      var target=collider.GetComponentInParent<FistVR.FVRIgnitable>(); if(target==null)return null;
      // An object that is already burning returns its existing tracker, which may be null, so
      // repeated hits neither re-ignite it nor add more visuals.
      var existing=target.GetComponent<FluidBurnTarget>(); if(target.IsOnFire())return existing;
      if(!target.IsIgniteable())return null; var spawn=target.GetSpawnPos(); if(spawn==null)return null;
      var before=spawn.GetComponentsInChildren<ParticleSystem>(true);
      // The threshold is raised to at least 1. For example, a threshold of 0.3 ignites with 1.
      try{FistVR.FXM.Ignite(target,Mathf.Max(1f,target.IgnitionThreshold));}
      catch(System.Exception e){Debug.LogWarning("M2FT: native ignition failed; no fallback damage was applied. "+e.Message,source);return null;}
      // The call can return without lighting the target, and then no tracker is attached.
      if(!target.IsOnFire())return null;
      if(existing==null)existing=target.gameObject.AddComponent<FluidBurnTarget>(); existing.native=target;
      var after=spawn.GetComponentsInChildren<ParticleSystem>(true);
      foreach(var ps in after)
      { bool existed=false; foreach(var old in before)if(old==ps){existed=true;break;}
        if(!existed&&ps.transform.parent==spawn) ps.gameObject.AddComponent<NativeCubeFireVisual>().Configure(ps,source.flameMaterial,source.flameMeshSize);
      }
      return existing;
    }
    /// <summary>
    /// The tracker polls every frame and removes itself once the native target is destroyed or
    /// stops burning.
    /// </summary>
    void Update(){if(native==null||!native.IsOnFire())Destroy(this);}
  }
}
