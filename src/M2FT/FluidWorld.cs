/*
 * Simulates a pooled particle liquid and draws it. A fixed array of drops is reused: Emit claims
 * the next free slot after a moving cursor, and each FixedUpdate runs several substeps. Each
 * substep hashes free drops into a grid, adds pairwise viscosity, cohesion and pressure, then
 * integrates and collides each free drop. Contact bounces the drop, ignites burn targets, and
 * merges it or attaches it as a pool, a layer coating or a stuck burning drop. LateUpdate turns
 * active drops into ellipsoids for FluidSurface, or into octahedra when merging is off, and sends
 * burning drops to BurningVisual. Awake must run first, because drops stays null until then and
 * every entry point checks for that.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace M2FT {
public sealed class FluidWorld : MonoBehaviour {
    public UnityEngine.Material liquidMaterial;
    public UnityEngine.Material flameMaterial;
    public UnityEngine.Material smokeMaterial;
    /// <summary>
    /// Awake clamps this again and sizes every buffer from it, so changing it later does not resize
    /// the pool.
    /// </summary>
    [Range(32,2048)] public int capacity=512;
    /// <summary>
    /// FixedUpdate clamps radius to between .005 and .5 before each step, because it sets the
    /// neighbour range, the collision size and the surface spacing.
    /// </summary>
    [Tooltip("Target droplet radius after growth, in world units.")] public float radius=.045f; [Tooltip("Seconds for transverse width to grow from zero. Forward length remains full size.")] public float growthDuration=.15f; public float lifetime=8; [Range(0,30)] public float viscosity=8; public float cohesion=2,pressure=15;
    public LayerMask interactionLayers=~0; [Tooltip("Only colliders on these selected layers receive surface coating. Nothing disables layer-based coating.")] [FormerlySerializedAs("agentSurfaceLayers")] public LayerMask adhesionLayers; public UnityEngine.Collider[] ignoreColliders=new UnityEngine.Collider[0];
    public float particleMass=.012f; [Range(0,1)] public float restitution=.1f,surfaceFriction=.65f; public bool pushRigidbodies=true,stickBurning=true,poolOnGround=true;
    public bool includeAdhesionParentLayers=true; [Tooltip("Surface lift to prevent depth fighting with the collider surface.")] public float filmSurfaceOffset=.004f;
    [FormerlySerializedAs("spreadOnAgents")] public bool spreadOnSelectedLayers=true; [Tooltip("Merge repeated deposits on the same collider to bound surface cost.")] public bool mergeNearbyDeposits=true; [Range(5,40)] public float settledSurfaceUpdates=20; [FormerlySerializedAs("agentSpread")] [Range(1,5)] public float adhesionSpread=2.5f; [Range(0,1)] public float groundNormalThreshold=.55f; [Range(2,8)] public float puddleSpread=4.5f; [Range(.1f,.5f)] public float puddleThickness=.18f;
    /// <summary>
    /// burnDuration is the lifetime of burning drops; targetBurnDuration is passed to
    /// FluidBurnTarget.Ignite on each contact made by a burning drop.
    /// </summary>
    public float burnDuration=6; [HideInInspector] public float targetBurnDuration=6; public int splashCount=3; public float splashThreshold=2;
    [Range(1,6)] public int substeps=2; public Vector3 flameMeshSize=new(1,1,1); [Range(.5f,4)] public float flameHeight=1.8f; [Range(0,3)] public float smokeAmount=1; public Vector3 fireWind=new(.2f,0,0); [Range(8,192)] public int maxFirePatches=96; [Range(.2f,6)] public float flameRollSpeed=2.2f; [Range(0,.5f)] public float fireMotionResponse=.14f;
    [Range(.35f,1.5f)] public float surfaceResolution=.75f; [Range(.08f,.6f)] public float surfaceThreshold=.2f; public bool mergedSurface=true; public bool adaptiveSurfaceQuality=true; [Tooltip("Soft CPU budget for surface reconstruction. Does not guarantee total frame time.")] public float surfaceBudgetMilliseconds=4f; public float targetFrameRate=40f; [Range(1,4)] public float streamStretch=2.5f;
    public float ActualSurfaceResolution { get; private set; }
    public double SurfaceBuildMilliseconds => surfaceBuilder.LastBuildMilliseconds;
    /// <summary>
    /// adaptiveResolution is surface spacing in units of radius and starts at 0 until the first
    /// merged build clamps it. stableFilmResolution is latched on the first LateUpdate and reset by
    /// Clear, so film thickness does not follow live edits to surfaceResolution.
    /// </summary>
    readonly FluidSurface surfaceBuilder=new(); readonly List<FluidSurface.Particle> surfaceParticles=new(); float adaptiveResolution=0, stableFilmResolution=0; int surfaceHeadroomFrames=0;
    /// <summary>
    /// p and v are world space; while attached, localPoint and normal are in the local space of
    /// surface, and coatPoints/coatNormals hold up to 9 local samples.
    /// </summary>
    sealed class Drop{public bool active,burning,attached,splash,pooled,adhesionCoating; public Vector3[] coatPoints,coatNormals; public int coatCount; public Vector3 p,v,localPoint,normal,emissionDirection,visualPosition,visualVelocity; public bool visualValid; public Transform surface; public Collider surfaceCollider; public FluidBurnTarget burnTarget; public float age,life,size,seed,renderedRadius;}
    /// <summary>
    /// grid maps a cell to the last drop inserted there; next[i] links to the previous drop in the
    /// same cell, and -1 ends the chain.
    /// </summary>
    Drop[] drops;Vector3[] accelerations;int[] next;readonly Dictionary<Cell,int>grid=new();int cursor,activeCount;
    public int ActiveCount=>activeCount;Mesh liquidMesh;readonly List<Vector3> vertices=new(),normals=new();readonly List<Vector2> uvs=new();readonly List<int> indices=new();readonly Collider[] overlaps=new Collider[32];readonly RaycastHit[] sweepHits=new RaycastHit[32];
    static readonly Vector3[] axes={Vector3.up,Vector3.right,Vector3.forward,Vector3.left,Vector3.back,Vector3.down};
    /// <summary>
    /// Eight triangles over indices into axes, where 0 is up and 5 is down, forming an octahedron.
    /// </summary>
    static readonly int[] faces={0,2,1,0,3,2,0,4,3,0,1,4,5,1,2,5,2,3,5,3,4,5,4,1};
    UnityEngine.Material ownedLiquid,ownedFire,ownedSmoke;UnityEngine.MeshRenderer liquidRenderer;GameObject liquidObject;BurningVisual burningVisual;
    void Awake(){capacity=Mathf.Clamp(capacity,32,2048);drops=new Drop[capacity];accelerations=new Vector3[capacity];next=new int[capacity];for(int i=0;i<capacity;i++)drops[i]=new Drop();
        liquidMesh=MakeRenderer("Fluid droplets",out liquidObject,out liquidRenderer);
        // Missing materials are created from named shaders and remembered as owned, so OnDestroy
        // destroys only these and never assigned assets.
        if(!liquidMaterial){ownedLiquid=new UnityEngine.Material(Shader.Find("M2FT/Liquid"));liquidMaterial=ownedLiquid;}
        if(!flameMaterial){ownedFire=new UnityEngine.Material(Shader.Find("M2FT/Flame"));flameMaterial=ownedFire;}
        if(!smokeMaterial){ownedSmoke=new UnityEngine.Material(Shader.Find("M2FT/Smoke"));smokeMaterial=ownedSmoke;}burningVisual=new BurningVisual(transform);}
    Mesh MakeRenderer(string label,out GameObject go,out UnityEngine.MeshRenderer renderer){go=new GameObject(label);go.layer=gameObject.layer;go.transform.SetParent(transform,false);Mesh m=new();m.name=label;m.MarkDynamic();go.AddComponent<MeshFilter>().sharedMesh=m;renderer=go.AddComponent<UnityEngine.MeshRenderer>();renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;return m;}
    /// <summary>
    /// Falls back to the component's forward axis when velocity is near zero; that direction
    /// orients a drop that is not moving.
    /// </summary>
    public bool Emit(Vector3 position,Vector3 velocity,bool burning)=>Emit(position,velocity,burning,velocity.sqrMagnitude>1e-6f?velocity.normalized:transform.forward);
    public bool Emit(Vector3 position,Vector3 velocity,bool burning,Vector3 direction){if(drops==null||!isActiveAndEnabled)return false;
        // The search starts at cursor and wraps, so slots are reused roughly in emission order;
        // the call returns false when all slots are active. The splash code reads the slot just
        // before cursor to find the drop emitted last.
        for(int i=0;i<drops.Length;i++){int idx=(cursor+i)%drops.Length;if(drops[idx].active)continue;var d=drops[idx];d.active=true;d.p=position;d.v=velocity;d.age=0;d.life=Mathf.Max(.1f,burning?burnDuration:lifetime);d.burning=burning;d.attached=false;d.pooled=false;d.adhesionCoating=false;d.coatCount=0;d.surface=null;d.splash=false;d.size=1;d.seed=Random.value*100;d.renderedRadius=0;d.visualValid=false;d.visualVelocity=velocity;d.emissionDirection=direction.sqrMagnitude>1e-6f?direction.normalized:Vector3.forward;d.burnTarget=null;d.surfaceCollider=null;cursor=(idx+1)%drops.Length;return true;}
        return false;}
    /// <summary>
    /// Only deactivates drops; their fields are reset by the next Emit that reuses the slot.
    /// </summary>
    public void Clear(){stableFilmResolution=0f;if(drops!=null)foreach(var d in drops)d.active=false;activeCount=0;if(liquidMesh!=null)liquidMesh.Clear();if(burningVisual!=null)burningVisual.Clear();}
    /// <summary>
    /// Smoothstep from 0 to 1 over growthDuration: with .15, an age of .075 gives u=.5 and a growth
    /// of .5.
    /// </summary>
    float Growth(float age){if(growthDuration<=0)return 1;float u=Mathf.Clamp01(age/growthDuration);return u*u*(3-2*u);}
    /// <summary>
    /// Splits the fixed step evenly: a fixedDeltaTime of .02 with 2 substeps runs Step twice with
    /// dt=.01.
    /// </summary>
    void FixedUpdate(){if(drops==null)return;radius=Mathf.Clamp(radius,.005f,.5f);int steps=Mathf.Clamp(substeps,1,6);float dt=Time.fixedDeltaTime/steps;for(int s=0;s<steps;s++)Step(dt);}
    /// <summary>
    /// h is both the interaction range and the grid cell size, so any neighbour closer than h lies
    /// in the surrounding 3x3x3 cells.
    /// </summary>
    void Step(float dt){float h=radius*4;
        // Attached drops ride their surface and stay out of the grid, so free drops never feel
        // them. A destroyed surface removes the drop, and a surface that is now ignored releases
        // it as a free drop.
        grid.Clear();for(int i=0;i<drops.Length;i++){var d=drops[i];accelerations[i]=Vector3.zero;if(!d.active)continue;d.age+=dt;if(d.age>=d.life){d.active=false;continue;}if(d.attached){if(d.surface==null)d.active=false;else if(IsIgnored(d.surfaceCollider)){d.attached=false;d.pooled=false;d.adhesionCoating=false;d.coatCount=0;d.surface=null;d.surfaceCollider=null;d.burnTarget=null;}else d.p=d.surface.TransformPoint(d.localPoint);if(!d.active||d.attached)continue;}
            // The drop is pushed onto the front of its cell's chain.
            var c=new Cell(d.p,h);next[i]=grid.TryGetValue(c,out int head)?head:-1;grid[c]=i;}
        for(int i=0;i<drops.Length;i++){var d=drops[i];if(!d.active||d.attached)continue;var c=new Cell(d.p,h);
            // Skipping j<=i handles each pair once and applies equal and opposite accelerations.
            // Cohesion pulls within h, and pressure pushes once drops are closer than 2 radii.
            // With radius .045 and distance .06: falloff=.667, pressure term=.333, and
            // 2*.667-15*.333=-3.67, so the pair repels.
            for(int x=-1;x<=1;x++)for(int y=-1;y<=1;y++)for(int z=-1;z<=1;z++){if(!grid.TryGetValue(new Cell(c.x+x,c.y+y,c.z+z),out int head))continue;for(int j=head;j>=0;j=next[j]){if(j<=i)continue;var e=drops[j];var delta=e.p-d.p;float distance=delta.magnitude;if(distance>=h||distance<1e-5f)continue;float falloff=1-distance/h;var sharedVelocity=(e.v-d.v)*Mathf.Clamp(viscosity,0,30)*falloff;var surface=(Mathf.Max(0,cohesion)*falloff-Mathf.Max(0,pressure)*Mathf.Max(0,1-distance/(radius*2)));var force=delta/distance*surface;accelerations[i]+=sharedVelocity+force;accelerations[j]-=sharedVelocity+force;}}
        }
        // Acceleration is capped at 100 and speed at 30. A sphere sweep at the current grown size
        // catches fast drops before they tunnel, and the drop is placed just outside the hit.
        for(int i=0;i<drops.Length;i++){var d=drops[i];if(!d.active||d.attached)continue;d.v+=(Physics.gravity+(Vector3.ClampMagnitude(accelerations[i],100)))*dt;d.v=Vector3.ClampMagnitude(d.v,30);var delta=d.v*dt;float distance=delta.magnitude;if(distance>1e-6f&&Sweep(d.p,radius*d.size*Growth(d.age),delta/distance,distance,out RaycastHit sweepHit)){d.p=sweepHit.point+sweepHit.normal*(radius*d.size*Growth(d.age)+.002f);Contact(d,sweepHit.collider,sweepHit.point,sweepHit.normal,dt);}else d.p+=delta;
            // When the fixed buffer fills, the query repeats with the allocating overload so that
            // no overlap is dropped.
            if(!d.attached){int n=Physics.OverlapSphereNonAlloc(d.p,radius*d.size*Growth(d.age),overlaps,interactionLayers,QueryTriggerInteraction.Ignore);var hits=n==overlaps.Length?overlaps:Physics.OverlapSphere(d.p,radius*d.size*Growth(d.age),interactionLayers,QueryTriggerInteraction.Ignore);if(hits!=overlaps)n=hits.Length;for(int k=0;k<n;k++){var col=hits[k];if(IsIgnored(col))continue;
                    // Only box, sphere, capsule and convex mesh colliders are handled, since
                    // ClosestPoint supports just those. When the drop centre is inside,
                    // ClosestPoint returns the centre itself, so the push-out direction comes from
                    // the bounds centre instead.
                    if(col is not BoxCollider&&col is not SphereCollider&&col is not CapsuleCollider&&(col is not MeshCollider meshCollider||!meshCollider.convex))continue;var point=col.ClosestPoint(d.p);var diff=d.p-point;float droplet=radius*d.size*Growth(d.age);if(diff.sqrMagnitude>(droplet+.002f)*(droplet+.002f))continue;if(diff.sqrMagnitude<1e-6f){diff=d.p-col.bounds.center;if(diff.sqrMagnitude<1e-6f)diff=Vector3.up;point=col.ClosestPoint(col.bounds.center+diff.normalized*(col.bounds.extents.magnitude+radius));}Vector3 normal=diff.normalized;d.p=point+normal*(radius*d.size*Growth(d.age)+.002f);Contact(d,col,point,normal,dt);if(d.attached)break;}}
        }
    }
    /// <summary>
    /// The response works relative to the rigidbody's point velocity. The normal part is reflected,
    /// scaled by restitution, and the tangent is damped by friction. Example: relative (0,-4,1),
    /// normal up, restitution .1 gives impact 4 and relative (0,.4,1); a friction of .65 leaves
    /// (0,.4,.35).
    /// </summary>
    void Contact(Drop d,Collider col,Vector3 point,Vector3 normal,float dt){if(IsIgnored(col))return;if(d.burning)d.burnTarget=FluidBurnTarget.Ignite(col,point,normal,this,targetBurnDuration);var rb=col.attachedRigidbody;Vector3 hitVelocity=rb?rb.GetPointVelocity(point):Vector3.zero;var relative=d.v-hitVelocity;float impact=Mathf.Max(0,-Vector3.Dot(relative,normal));Vector3 original=d.v;relative+=normal*impact*(1+Mathf.Clamp01(restitution));var tangent=relative-normal*Vector3.Dot(relative,normal);d.v=hitVelocity+relative-tangent*Mathf.Clamp01(surfaceFriction);
        // Ground means the normal lies within groundNormalThreshold of the direction opposite
        // gravity. A nearby attached drop on the same collider with the same burning state and a
        // normal within .95 absorbs the new drop. It keeps at least one second of life, and the
        // new drop is removed with no push or splash.
        Vector3 up=Physics.gravity.sqrMagnitude>1e-5f?-Physics.gravity.normalized:Vector3.up;bool ground=poolOnGround&&Vector3.Dot(normal,up)>=Mathf.Clamp01(groundNormalThreshold);bool selectedLayer=spreadOnSelectedLayers&&MatchesAdhesionLayer(col.transform);if(selectedLayer||ground||(d.burning&&stickBurning)){if(mergeNearbyDeposits){float merge=radius*1.5f;for(int i=0;i<drops.Length;i++){var e=drops[i];if(ReferenceEquals(e,d)||!e.active||!e.attached||e.surfaceCollider!=col||e.burning!=d.burning)continue;if((e.p-point).sqrMagnitude>merge*merge)continue;if(Vector3.Dot(col.transform.TransformDirection(e.normal),normal)<.95f)continue;e.age=Mathf.Min(e.age,Mathf.Max(0,e.life-1));d.active=false;return;}}
            // A selected layer takes priority over ground, so a drop is never both pooled and
            // coating. The attach point and normal are stored locally so the deposit moves with
            // the collider.
            d.pooled=ground&&!selectedLayer;d.adhesionCoating=selectedLayer;if(ground||selectedLayer)d.p=point+normal*.001f;d.attached=true;d.surface=col.transform;d.localPoint=col.transform.InverseTransformPoint(d.p);d.surfaceCollider=col;d.normal=col.transform.InverseTransformDirection(normal);d.v=hitVelocity;if(selectedLayer)CacheAdhesionCoating(d,col,point,normal);}
        // The impulse is the drop's change in momentum, capped at .5. A drop splashes at most
        // once, and its children are flagged as splashes so they cannot splash again.
        if(pushRigidbodies&&rb!=null&&!rb.isKinematic)rb.AddForceAtPosition(Vector3.ClampMagnitude((original-d.v)*Mathf.Max(0,particleMass),.5f),point,ForceMode.Impulse);if(!d.splash&&impact>splashThreshold){d.splash=true;for(int i=0;i<Mathf.Clamp(splashCount,0,8);i++){var v=normal*impact*.3f+Random.insideUnitSphere*impact*.25f+hitVelocity;if(Emit(point+normal*(radius*2.5f),v,d.burning)){var child=drops[(cursor+drops.Length-1)%drops.Length];child.splash=true;child.size=.55f;child.life=Mathf.Min(child.life,2);}}}}
    /// <summary>
    /// Walks up the parents when includeAdhesionParentLayers is set; otherwise only the collider's
    /// own layer counts.
    /// </summary>
    bool MatchesAdhesionLayer(Transform current){
        for(;current!=null;current=current.parent){
            if((adhesionLayers.value&(1<<current.gameObject.layer))!=0)return true;
            if(!includeAdhesionParentLayers)break;
        }
        return false;
    }
    /// <summary>
    /// Builds up to 9 coat samples: the attach point plus up to 8 raycasts in a ring, so the film
    /// wraps around edges instead of staying flat.
    /// </summary>
    void CacheAdhesionCoating(Drop d,Collider col,Vector3 point,Vector3 normal){
        if(d.coatPoints==null){d.coatPoints=new Vector3[9];d.coatNormals=new Vector3[9];}
        d.coatCount=1;d.coatPoints[0]=d.localPoint;d.coatNormals[0]=d.normal;
        // The ring lies in the contact plane and is rotated per drop by its seed, so repeated
        // deposits do not line up.
        var basis=Quaternion.FromToRotation(Vector3.up,normal)*Quaternion.AngleAxis(d.seed*137.5f,Vector3.up);
        float spread=radius*d.size*Mathf.Clamp(adhesionSpread,1,5);
        float maxDistance=col.bounds.extents.magnitude*2+spread+.01f;
        for(int i=0;i<8;i++){
            float angle=i*Mathf.PI*.25f;Vector3 offset=basis*new Vector3(Mathf.Cos(angle)*spread,0,Mathf.Sin(angle)*spread);
            // Each ray starts outside the collider, tilted toward the normal, and aims back at the
            // surface; col.Raycast tests only this collider.
            if(!col.Raycast(new Ray(point-normal*spread*.5f+(offset.normalized+normal*.65f).normalized*maxDistance,-((offset.normalized+normal*.65f).normalized)),out RaycastHit h,maxDistance*2))continue;
            // Rejects hits more than twice the spread away, and hits whose normal faces against
            // the contact.
            if(Vector3.Distance(h.point,point)>spread*2||Vector3.Dot(h.normal,normal)<-.25f)continue;
            // Skips samples lying on the same flat plane as the centre, which the centre patch
            // already covers.
            if(Vector3.Dot(h.normal,normal)>.995f&&Mathf.Abs(Vector3.Dot(h.point-point,normal))<radius*.1f)continue;
            int j=d.coatCount++;d.coatPoints[j]=col.transform.InverseTransformPoint(h.point+h.normal*.001f);d.coatNormals[j]=col.transform.InverseTransformDirection(h.normal);
        }
    }
    /// <summary>
    /// stableFilmResolution is latched here once. activeCount is recounted every frame, so deaths
    /// during FixedUpdate are reflected.
    /// </summary>
    void LateUpdate(){if(drops==null)return;if(stableFilmResolution<=0f)stableFilmResolution=Mathf.Clamp(surfaceResolution,.35f,1.5f);liquidRenderer.sharedMaterial=liquidMaterial;ResetBuffers();surfaceParticles.Clear();activeCount=0;
        foreach(var d in drops){
            if(!d.active)continue;
            activeCount++;
            if(d.attached&&d.surface!=null)d.p=d.surface.TransformPoint(d.localPoint);
            // Attached burning drops take their visual velocity from frame displacement, and free
            // drops take theirs from physics velocity. Smoothing at 12 per second avoids jitter,
            // and a first sample snaps straight to the value.
            if(d.burning){Vector3 sample=d.attached&&d.visualValid?(d.p-d.visualPosition)/Mathf.Max(Time.deltaTime,1e-4f):d.v;float follow=d.visualValid?1-Mathf.Exp(-12*Mathf.Min(Time.deltaTime,.1f)):1;d.visualVelocity=Vector3.Lerp(d.visualVelocity,Vector3.ClampMagnitude(sample,30),follow);d.visualPosition=d.p;d.visualValid=true;}
            // Size is full until the last third of a second of life, then fades. renderedRadius
            // approaches it at 6 radii per second.
            float targetRadius=radius*d.size*Mathf.Min(1,(d.life-d.age)*3);d.renderedRadius=Mathf.MoveTowards(d.renderedRadius,targetRadius,radius*d.size*Mathf.Max(0,Time.deltaTime)*6);var renderedRadius=d.renderedRadius;var r=renderedRadius*Growth(d.age);
            if(r<=.001f)continue;Vector3 dir=d.v.sqrMagnitude>.01f?d.v.normalized:d.emissionDirection;var rot=Quaternion.FromToRotation(Vector3.forward,dir);Vector3 scale=new(r,r,renderedRadius);
            // Attached drops become flat discs. Pools are wider patches whose x and z are scaled
            // by variation and its inverse, with variation in .7 to 1.3, which keeps the
            // footprint's area while varying its shape.
            if(d.attached&&d.surface!=null){rot=Quaternion.FromToRotation(Vector3.up,d.surface.TransformDirection(d.normal));scale=new Vector3(r*1.8f,r*.4f,r*1.8f);if(d.pooled){rot*=Quaternion.AngleAxis(d.seed*137.5f,Vector3.up);float stableAnchor=radius*stableFilmResolution;float puddleHeight=Mathf.Max(radius*d.size*Mathf.Clamp(puddleThickness,.1f,.5f),stableAnchor*1.35f);float puddlePatch=Mathf.Max(r*Mathf.Clamp(puddleSpread,2,8),radius*d.size*2);float variation=.7f+Mathf.Repeat(d.seed*.618f,.6f);scale=new Vector3(puddlePatch*variation,puddleHeight,puddlePatch/variation);}}
            if(mergedSurface){
                if(d.adhesionCoating&&d.surface!=null){
                    // Film thickness is held at 1.35 times the latched spacing or more, and the
                    // patch width follows adhesionSpread. Every coat sample becomes one surface
                    // particle offset along its own normal.
                    float stableAnchor=radius*stableFilmResolution;float film=Mathf.Max(radius*d.size*.18f,stableAnchor*1.35f);float patch=Mathf.Max(r*Mathf.Clamp(adhesionSpread,1,5)*.9f,radius*d.size*1.5f);
                    for(int i=0;i<d.coatCount;i++)surfaceParticles.Add(new FluidSurface.Particle{position=d.surface.TransformPoint(d.coatPoints[i])+d.surface.TransformDirection(d.coatNormals[i])*Mathf.Max(0,filmSurfaceOffset),rotation=Quaternion.FromToRotation(Vector3.up,d.surface.TransformDirection(d.coatNormals[i])),scale=new Vector3(patch,film,patch)});
                }else if(r>.001f){surfaceParticles.Add(new FluidSurface.Particle{position=d.p+(d.attached?rot*Vector3.up*Mathf.Max(0,filmSurfaceOffset):Vector3.zero),rotation=rot,scale=d.pooled?scale:(d.attached?new Vector3(r*3,Mathf.Max(r*.65f,radius*surfaceResolution),r*3):new Vector3(r*2.5f,r*2.5f,Mathf.Max(renderedRadius*2.5f,Mathf.Min(renderedRadius*2.5f*Mathf.Clamp(streamStretch,1,4),d.v.magnitude*Time.fixedDeltaTime*.95f))))});if(d.pooled)surfaceParticles.Add(new FluidSurface.Particle{position=d.p+rot*Vector3.up*Mathf.Max(0,filmSurfaceOffset)+rot*new Vector3(scale.x*.65f,0,scale.z*(Mathf.Repeat(d.seed,1)-.5f)),rotation=rot,scale=new Vector3(scale.x*.65f,scale.y,scale.z*.7f)});}
            }else{
                // Fallback octahedron per drop, stored in this component's local space because the
                // mesh object is parented here with an identity transform.
                int start=vertices.Count;for(int i=0;i<6;i++){var n=rot*axes[i];vertices.Add(transform.InverseTransformPoint(d.p+rot*Vector3.Scale(axes[i],scale)));normals.Add(transform.InverseTransformDirection(n));uvs.Add(new Vector2(axes[i].x,axes[i].z)*.5f+Vector2.one*.5f);}for(int i=0;i<faces.Length;i++)indices.Add(start+faces[i]);
            }
        }
        // adaptiveResolution stays between the target spacing and 2.5 radii.
        // ActualSurfaceResolution is updated only when a build succeeds.
        if(mergedSurface){float targetResolution=Mathf.Clamp(surfaceResolution,.35f,1.5f);adaptiveResolution=adaptiveSurfaceQuality?Mathf.Clamp(adaptiveResolution,targetResolution,2.5f):targetResolution;surfaceBuilder.BudgetMilliseconds=0f;var built=surfaceBuilder.Build(surfaceParticles,liquidMesh,transform,radius*adaptiveResolution,Mathf.Clamp(surfaceThreshold,.08f,.6f));if(built)ActualSurfaceResolution=surfaceBuilder.EffectiveSpacing/radius;if(adaptiveSurfaceQuality){
            // The budget has a floor of .5 milliseconds.
            bool overBudget=surfaceBuilder.LastBuildMilliseconds>Mathf.Max(.5f,surfaceBudgetMilliseconds);
            // Uses smoothDeltaTime so a single slow frame does not trigger coarsening.
            bool frameStarved=Time.smoothDeltaTime>1/Mathf.Max(1,targetFrameRate);
            // Coarsening happens at .4 per second. Refining needs 45 frames in a row under 65% of
            // the budget and then moves at .12 per second, so quality drops quickly and recovers
            // slowly.
            if(!built||frameStarved||overBudget){adaptiveResolution=Mathf.MoveTowards(adaptiveResolution,2.5f,Mathf.Min(Time.deltaTime,.05f)*.4f);surfaceHeadroomFrames=0;}
            else if(surfaceBuilder.LastBuildMilliseconds<Mathf.Max(.5f,surfaceBudgetMilliseconds)*.65f){if(++surfaceHeadroomFrames>=45){adaptiveResolution=Mathf.MoveTowards(adaptiveResolution,targetResolution,Mathf.Min(Time.deltaTime,.05f)*.12f);surfaceHeadroomFrames=45;}}
            else surfaceHeadroomFrames=0;
        }}
        else if(!mergedSurface)Upload(liquidMesh);burningVisual.Begin(radius*5,maxFirePatches);foreach(var d in drops)if(d.active&&d.burning&&(!d.attached||d.burnTarget==null))burningVisual.Fuel(d.p,d.visualVelocity,d.size,Mathf.Min(1,(d.life-d.age)*2),d.attached?d.surface:null);burningVisual.Render(flameMaterial,smokeMaterial,flameHeight,smokeAmount,fireWind,flameRollSpeed,fireMotionResponse,flameMeshSize);}
    /// <summary>
    /// A null or destroyed collider counts as ignored, which also makes Step drop attachments whose
    /// collider has gone.
    /// </summary>
    public bool IsIgnored(Collider collider){if(collider==null)return true;for(int i=0;ignoreColliders!=null&&i<ignoreColliders.Length;i++)if(ignoreColliders[i]==collider)return true;return false;}
    /// <summary>
    /// Returns the nearest hit that is not ignored. Zero-distance hits, which sphere casts report
    /// for shapes overlapping at the start, are skipped.
    /// </summary>
    bool Sweep(Vector3 origin,float r,Vector3 direction,float distance,out RaycastHit hit){
        int n=Physics.SphereCastNonAlloc(origin,r,direction,sweepHits,distance,interactionLayers,QueryTriggerInteraction.Ignore);
        var hits=n==sweepHits.Length?sweepHits:Physics.SphereCastAll(origin,r,direction,distance,interactionLayers,QueryTriggerInteraction.Ignore);if(hits!=sweepHits)n=hits.Length;
        hit=default;float nearest=float.PositiveInfinity;bool found=false;for(int i=0;i<n;i++){if(IsIgnored(hits[i].collider)||hits[i].distance<=1e-6f||hits[i].distance>=nearest)continue;hit=hits[i];nearest=hit.distance;found=true;}return found;
    }
    /// <summary>
    /// Flooring keeps negative coordinates in their proper cells. The hash XORs prime-multiplied
    /// coordinates, and the multiplications may wrap without harm.
    /// </summary>
    struct Cell:System.IEquatable<Cell>{public int x,y,z;public Cell(Vector3 p,float h){x=Mathf.FloorToInt(p.x/h);y=Mathf.FloorToInt(p.y/h);z=Mathf.FloorToInt(p.z/h);}public Cell(int a,int b,int c){x=a;y=b;z=c;}public bool Equals(Cell b)=>x==b.x&&y==b.y&&z==b.z;public override bool Equals(object b)=>b is Cell c&&Equals(c);public override int GetHashCode()=>x*73856093 ^ y*19349663 ^ z*83492791;}
    void ResetBuffers(){vertices.Clear();normals.Clear();uvs.Clear();indices.Clear();}
    /// <summary>
    /// Rebuilds the mesh from the shared buffers and recalculates bounds so culling matches the new
    /// droplets.
    /// </summary>
    void Upload(Mesh mesh){mesh.Clear();mesh.SetVertices(vertices);mesh.SetNormals(normals);mesh.SetUVs(0,uvs);mesh.SetTriangles(indices,0);mesh.RecalculateBounds();}
    /// <summary>
    /// Only hides the renderers; the drops and their state are kept.
    /// </summary>
    void OnDisable(){if(liquidRenderer!=null)liquidRenderer.enabled=false;if(burningVisual!=null)burningVisual.SetEnabled(false);}
    void OnEnable(){if(liquidRenderer!=null)liquidRenderer.enabled=true;if(burningVisual!=null)burningVisual.SetEnabled(true);}
    /// <summary>
    /// Destroys only the mesh, the owned materials and the helper objects this component created.
    /// </summary>
    void OnDestroy(){Destroy(liquidMesh);if(ownedLiquid)Destroy(ownedLiquid);if(ownedFire)Destroy(ownedFire);if(ownedSmoke)Destroy(ownedSmoke);if(liquidObject)Destroy(liquidObject);if(burningVisual!=null)burningVisual.Dispose();}
}
}
