/*
 * Simulates a hose between two transforms as a chain of points moved by Verlet integration, and
 * draws it as a tube mesh. In play mode, FixedUpdate calls Prepare to build or reuse the buffers
 * and mesh. It reinitializes after large endpoint jumps and applies a spring force to the attached
 * rigidbodies. It then runs substeps of Step, which integrates the points, solves distance and
 * bending constraints, bends the nodes near each end toward the connector directions, and resolves
 * collisions. LateUpdate pins the endpoints and rebuilds the mesh each frame; in edit mode it
 * recomputes the initial sagging shape instead of simulating. The generated objects are destroyed
 * on disable or destroy.
 */
using UnityEngine;

namespace M2FT
{
    /// <summary>
    /// Lets LateUpdate shape and draw the hose while editing; FixedUpdate returns early outside
    /// play mode.
    /// </summary>
    [ExecuteInEditMode]
    public sealed class ElasticHose : MonoBehaviour
    {
        public Transform startPoint;
        public Transform endPoint;
        public Material material;
        [Tooltip("Optional override. Empty automatically finds the endpoint's parent Rigidbody.")]
        public Rigidbody startBody;
        /// <summary>
        /// When a body field is null, PullBodies searches the endpoint and its parents for a
        /// Rigidbody.
        /// </summary>
        public Rigidbody endBody;
        public bool pullConnectedBodies = true;
        [Tooltip("Axial spring strength in N/m, scaled by Stiffness.")]
        public float pullStrength = 250f;
        public float pullDamping = 25f;
        public float maxPullForce = 500f;
        /// <summary>
        /// The tube radius is half of this value, never below .001.
        /// </summary>
        [Tooltip("Outer diameter in world units, independent of object scale.")]
        public float thickness = .04f;
        [Range(0,1)]
        public float stiffness = .65f;
        /// <summary>
        /// The reinforced section is also capped at 45% of the rest length per end.
        /// </summary>
        [Tooltip("Length of the reinforced section at EACH end, in world units. 0 disables it.")]
        public float endStiffLength = .20f;
        [Range(0,1)]
        public float endStiffness = .95f;
        [Tooltip("Local direction pointing OUT of the start connector INTO the hose.")]
        public Vector3 startLocalDirection = Vector3.forward;
        [Tooltip("Local direction pointing OUT of the end connector INTO the hose.")]
        public Vector3 endLocalDirection = Vector3.back;
        [Tooltip("Use local connector directions instead of capturing the initial hose direction on reset.")]
        public bool useEndpointDirections = false;
        [Tooltip("0 calculates the length from endpoint distance times Slack on reset.")]
        public float hoseLength = 0;
        [Range(1,3)]
        public float slack = 1.15f;
        [Range(4,128)]
        public int segments = 32;
        [Range(3,24)]
        public int radialSides = 8;
        [Range(1,24)]
        public int solverIterations = 10;
        [Range(1,6)]
        public int substeps = 2;
        [Range(0,8)]
        public float damping = 1.5f;
        public float gravityScale = 1f;
        public bool collision = true;
        public LayerMask collisionLayers = ~0;
        [Tooltip("Exclude endpoint colliders/owners to avoid the hose fighting its attachments.")]
        public Collider[] ignoreColliders = new Collider[0];
        [Range(0,1)]
        public float friction = .6f;
        public float textureMetersPerRepeat = .25f;
        public bool capEnds = true;
        /// <summary>
        /// Compared against the larger distance either endpoint moved since the previous fixed
        /// step.
        /// </summary>
        [Tooltip("Automatically reinitialize on very large endpoint jumps. 0 disables this.")]
        public float teleportResetDistance = 3f;
        /// <summary>
        /// NonAlloc queries fill at most these 24 slots, so extra hits in one query are not seen.
        /// </summary>
        private readonly Collider[] overlaps = new Collider[24];
        private readonly RaycastHit[] sweepHits = new RaycastHit[24];
        /// <summary>
        /// The velocity of each node is implied by positions minus previous; nodes 0 and segments
        /// are pinned to the endpoints.
        /// </summary>
        private Vector3[] positions, previous, vertices, normals;
        private Vector2[] uv;
        private int[] triangles;
        private GameObject renderObject;
        private Mesh mesh;
        private MeshRenderer meshRenderer;
        private Material fallback;
        /// <summary>
        /// Records the sizes the buffers were built for; Prepare rebuilds everything when the
        /// clamped settings differ.
        /// </summary>
        private int builtSegments, builtSides;
        private bool builtCaps, initialized;
        /// <summary>
        /// lastStep holds the previous substep duration, used to rescale implied velocities when
        /// the timestep changes.
        /// </summary>
        private float autoLength, lastStep;
        /// <summary>
        /// Captured directions are stored in each endpoint's local space so they turn with the
        /// connectors.
        /// </summary>
        private Vector3 lastStart, lastEnd, capturedStartDirection, capturedEndDirection;
        /// <summary>
        /// Reset to zero every fixed step and set only by PullBodies, so it stays zero when pulling
        /// is off, on a teleport step or when no body is dynamic.
        /// </summary>
        public float CurrentTension { get; private set; }

        private void OnEnable() { initialized = false; }
        /// <summary>
        /// Inspector values are clamped here, and Prepare and Step clamp them again where they are
        /// used.
        /// </summary>
        private void OnValidate()
        {
            segments = Mathf.Clamp(segments,4,128);
            radialSides = Mathf.Clamp(radialSides,3,24);
            thickness = Mathf.Max(.002f,thickness);
            hoseLength = Mathf.Max(0,hoseLength);
            textureMetersPerRepeat = Mathf.Max(.01f,textureMetersPerRepeat);
            endStiffLength = Mathf.Max(0,endStiffLength);
            endStiffness = Mathf.Clamp01(endStiffness);
            stiffness = Mathf.Clamp01(stiffness);
            friction = Mathf.Clamp01(friction);
            pullStrength = Mathf.Max(0,pullStrength);
            pullDamping = Mathf.Max(0,pullDamping);
            maxPullForce = Mathf.Max(0,maxPullForce);
        }
        [ContextMenu("Reset Hose")]
        public void ResetHose() { initialized=false; }
        public void SetEndpoints(Transform first, Transform second) { startPoint=first; endPoint=second; ResetHose(); }

        private bool Prepare()
        {
            // Without both endpoints the hose is hidden and marked for reinitialization.
            if(startPoint==null||endPoint==null){if(meshRenderer!=null)meshRenderer.enabled=false;initialized=false;return false;}
            int wantedSegments=Mathf.Clamp(segments,4,128), wantedSides=Mathf.Clamp(radialSides,3,24);
            // Buffers depend on segment count, side count and caps, so changing any of them
            // rebuilds the mesh and arrays.
            if(mesh==null||builtSegments!=wantedSegments||builtSides!=wantedSides||builtCaps!=capEnds)
            {
                Release(); builtSegments=wantedSegments; builtSides=wantedSides; builtCaps=capEnds;
                // HideAndDontSave objects are neither shown nor saved with the scene, so Release
                // must destroy them explicitly.
                renderObject=new GameObject("Elastic hose mesh"); renderObject.hideFlags=HideFlags.HideAndDontSave;
                renderObject.layer = gameObject.layer;
                renderObject.transform.SetParent(transform,false);
                mesh=new Mesh(); mesh.name="Elastic hose"; mesh.hideFlags=HideFlags.HideAndDontSave; mesh.MarkDynamic();
                renderObject.AddComponent<MeshFilter>().sharedMesh=mesh; meshRenderer=renderObject.AddComponent<MeshRenderer>();
                meshRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
                positions=new Vector3[wantedSegments+1]; previous=new Vector3[wantedSegments+1];
                // Each ring has sides+1 vertices, duplicating the seam so u can run from 0 to 1;
                // each cap adds a center plus sides+1 rim vertices. With 32 segments and 8 sides:
                // 33*9=297 ring vertices plus 2*10=20 cap vertices.
                int rings=(wantedSegments+1)*(wantedSides+1); int caps=capEnds?2*(wantedSides+2):0;
                vertices=new Vector3[rings+caps]; normals=new Vector3[vertices.Length]; uv=new Vector2[vertices.Length];
                // Six indices per side quad, plus three per cap triangle for two caps, which is
                // sides*6.
                triangles=new int[wantedSegments*wantedSides*6+(capEnds?wantedSides*6:0)];
                int ti=0;
                for(int ring=0;ring<wantedSegments;ring++)for(int side=0;side<wantedSides;side++)
                {int a=ring*(wantedSides+1)+side,b=a+wantedSides+1;triangles[ti++]=a;triangles[ti++]=a+1;triangles[ti++]=b;triangles[ti++]=a+1;triangles[ti++]=b+1;triangles[ti++]=b;}
                if(capEnds)for(int cap=0;cap<2;cap++)for(int side=0;side<wantedSides;side++)
                {int center=rings+cap*(wantedSides+2); triangles[ti++]=center; triangles[ti++]=center+1+(cap!=0?side:side+1); triangles[ti++]=center+1+(cap!=0?side+1:side);}
                // Fresh arrays hold no hose shape, so the next step must lay out the chain again.
                initialized=false;
            }
            meshRenderer.enabled=true; renderObject.layer=gameObject.layer;
            // Without a material, a dark Standard-shader material is created once; if the shader
            // is not found the renderer gets no material.
            if(material==null&&fallback==null){Shader s=Shader.Find("Standard"); if(s!=null){fallback=new Material(s); fallback.hideFlags=HideFlags.HideAndDontSave; fallback.color=new Color(.035f,.035f,.04f); fallback.SetFloat("_Glossiness",.35f);}}
            meshRenderer.sharedMaterial=material!=null?material:fallback;
            if(!initialized)Initialize(); return true;
        }
        private void Initialize()
        {
            lastStart=startPoint.position; lastEnd=endPoint.position;
            float distance=Vector3.Distance(lastStart,lastEnd);
            // Slack is clamped to 1..3; e.g. endpoints 2 apart with slack 1.15 give an automatic
            // length of 2.3.
            autoLength=Mathf.Max(.02f,distance*Mathf.Clamp(slack,1,3));
            float length=hoseLength>0?Mathf.Max(.02f,hoseLength):autoLength;
            Vector3 gravity=Physics.gravity.sqrMagnitude>1e-4f?Physics.gravity.normalized:Vector3.down;
            // The sag direction must not be parallel to the hose, so a vertical hose sags along
            // the start point's right axis.
            if(Vector3.Cross(gravity,lastEnd-lastStart).sqrMagnitude<1e-4f)gravity=startPoint.right;
            // Sag depth is 35% of sqrt(length²-distance²); for length 2.3 and distance 2 that is
            // .35*sqrt(1.29), about .40.
            float sag=Mathf.Sqrt(Mathf.Max(0,length*length-distance*distance))*.35f;
            for(int i=0;i<=builtSegments;i++)
            {
                float t=(float)i/builtSegments;
                positions[i]=Vector3.Lerp(lastStart,lastEnd,t)+gravity*(Mathf.Sin(t*Mathf.PI)*sag);
                // Equal current and previous positions start every node at rest.
                previous[i]=positions[i];
            }
            capturedStartDirection=startPoint.InverseTransformDirection((positions[1]-positions[0]).normalized);
            capturedEndDirection=endPoint.InverseTransformDirection((positions[builtSegments-1]-positions[builtSegments]).normalized);
            // lastStep 0 makes the next Step use a speed ratio of 1.
            lastStep=0; initialized=true;
        }
        private void FixedUpdate()
        {
            if(!Application.isPlaying || !Prepare())return;
            Vector3 start = startPoint.position;
            Vector3 end = endPoint.position;
            float endpointJump = Mathf.Max(
                Vector3.Distance(start,lastStart),
                Vector3.Distance(end,lastEnd));
            bool teleported = teleportResetDistance>0 && endpointJump>teleportResetDistance;
            // Initialize also sets lastStart and lastEnd to the current positions, so the substeps
            // below see no endpoint motion.
            if(teleported) Initialize();

            CurrentTension=0;
            if(pullConnectedBodies && !teleported)
                PullBodies(start,end,Time.fixedDeltaTime);

            int steps = Mathf.Clamp(substeps,1,6);
            // E.g. a .02 s fixed step with 2 substeps runs Step twice with .01 s each.
            float dt = Time.fixedDeltaTime/steps;
            if(dt <= 0)return;
            for(int i=0;i<steps;i++)
            {
                // Endpoints are interpolated from last to current positions so fast motion is
                // spread across substeps; the last substep reaches the current positions.
                float t=(i+1f)/steps;
                Vector3 s=Vector3.Lerp(lastStart,start,t);
                Vector3 e=Vector3.Lerp(lastEnd,end,t);
                Step(s,e,dt);
            }
            lastStart=start; lastEnd=end;
        }
        private void PullBodies(Vector3 start,Vector3 end,float dt)
        {
            if(dt<=0)return;
            // GetComponentInParent also checks the endpoint's own object.
            Rigidbody a = startBody!=null?startBody:startPoint.GetComponentInParent<Rigidbody>();
            Rigidbody b = endBody!=null?endBody:endPoint.GetComponentInParent<Rigidbody>();
            // No force is applied when both ends belong to one body.
            if(a!=null&&a==b)return;
            bool a_dynamic=a!=null&&!a.isKinematic, b_dynamic=b!=null&&!b.isKinematic;
            if(!a_dynamic&&!b_dynamic)return;

            Vector3 delta=end-start; float distance=delta.magnitude;
            if(distance<1e-5f)return;
            Vector3 axis=delta/distance;
            // This is the same spacing Step() converges toward, so visual and physical tension describe one hose.
            float restLength=hoseLength>0?Mathf.Max(.02f,hoseLength):autoLength;
            // An end without a body gets its velocity from its transform's motion since the last
            // fixed step.
            Vector3 startVelocity=a!=null?a.GetPointVelocity(start):(start-lastStart)/dt;
            Vector3 endVelocity=b!=null?b.GetPointVelocity(end):(end-lastEnd)/dt;
            // Only non-kinematic bodies contribute inverse mass; kinematic ones count as zero.
            float inverseMass=(a_dynamic?1/Mathf.Max(1e-4f,a.mass):0)+(b_dynamic?1/Mathf.Max(1e-4f,b.mass):0);
            // Stiffness scales the spring between 10% and 100%; stiffness .65 gives
            // 250*.685=171.25.
            float strength=Mathf.Max(0,pullStrength)*Mathf.Lerp(.1f,1f,Mathf.Clamp01(stiffness));
            // The inputs are stretch beyond the rest length and the rate the ends separate along
            // the axis.
            CurrentTension=HoseTension.Calculate(distance-restLength,Vector3.Dot(endVelocity-startVelocity,axis),strength,pullDamping,maxPullForce,inverseMass,dt);
            Vector3 pull=axis*CurrentTension;
            // Equal and opposite forces along the hose axis act at the two attachment points.
            if(a_dynamic)a.AddForceAtPosition(pull,start,ForceMode.Force);
            if(b_dynamic)b.AddForceAtPosition(-pull,end,ForceMode.Force);
        }
        private void Step(Vector3 start,Vector3 end,float dt)
        {
            // Exponential decay per substep; damping 1.5 over .01 s keeps about 98.5% of the
            // velocity.
            float decay = Mathf.Exp(-Mathf.Max(0,damping)*dt);
            // The implied velocity spans the previous substep, so it is rescaled by the dt ratio,
            // clamped to 0.25..4.
            float speedRatio = lastStep > 0 ? Mathf.Clamp(dt/lastStep,.25f,4f) : 1;
            for(int i=1;i<builtSegments;i++)
            {
                Vector3 current = positions[i];
                Vector3 velocity = (current-previous[i])*decay*speedRatio;
                // Caps node speed at 30 units per second.
                velocity=Vector3.ClampMagnitude(velocity,30*dt);
                // Gravity enters as acceleration times dt squared, as Verlet integration requires.
                positions[i]+=velocity+Physics.gravity*gravityScale*(dt*dt);
                previous[i]=current;
            }
            lastStep=dt;
            positions[0]=start; positions[builtSegments]=end;
            float length=hoseLength>0?Mathf.Max(.02f,hoseLength):autoLength;
            // The segment rest length is never below the straight endpoint distance plus 0.1%, so
            // a stretched hose gets longer segments rather than constraints that cannot be met.
            float rest = Mathf.Max(length,Vector3.Distance(start,end)*1.001f)/builtSegments;
            int solveCount=Mathf.Clamp(solverIterations,1,24);
            // The per-iteration strength compounds over all iterations to a total between .7 and
            // .9999 chosen by stiffness: 1-(1-pass)^n equals that total.
            float pass=1-Mathf.Pow(1-Mathf.Lerp(.7f,.9999f,Mathf.Clamp01(stiffness)),1f/solveCount);
            // Same compounding for bending, with a total of stiffness*.95.
            float curvature=1-Mathf.Pow(1-Mathf.Clamp01(stiffness)*.95f,1f/solveCount);
            for(int it=0;it<solveCount;it++)
            {
                // Alternating the sweep direction each iteration keeps corrections from favouring
                // one end.
                for(int i=0;i<builtSegments;i++){int a=it%2!=0?builtSegments-1-i:i; Constrain(a,a+1,rest,pass);}
                // Linking every second node at twice the rest length resists bending.
                for(int i=0;i<builtSegments-1;i++) Constrain(i,i+2,rest*2,curvature);
                ReinforceEnds(start,end,rest,solveCount);
                if(collision)for(int i=1;i<builtSegments;i++)Collide(i);
                // Re-pins the endpoints in case a collision moved them.
                positions[0]=start; positions[builtSegments]=end;
            }
        }
        private void ReinforceEnds(Vector3 start,Vector3 end,float rest,int iterations)
        {
            // Each end's reinforced region is capped at 45% of the hose rest length, so the two
            // regions never overlap.
            float reach=Mathf.Min(Mathf.Max(0,endStiffLength),rest*builtSegments*.45f); if(reach<=0||endStiffness<=0)return;
            Vector3 startDirection=useEndpointDirections?startLocalDirection:capturedStartDirection;
            Vector3 endDirection=useEndpointDirections?endLocalDirection:capturedEndDirection;
            if(startDirection.sqrMagnitude<1e-6f)startDirection=Vector3.forward;
            if(endDirection.sqrMagnitude<1e-6f)endDirection=Vector3.back;
            // Directions are converted from connector-local to world space so they follow
            // connector rotation.
            startDirection=startPoint.TransformDirection(startDirection.normalized);
            endDirection=endPoint.TransformDirection(endDirection.normalized);
            for(int i=1;i<builtSegments;i++)
            {
                float distance=i*rest; if(distance>=reach)break;
                // Smoothstep weight is full at the connector and zero at reach; reach .2, distance
                // .05 gives .84375*endStiffness.
                float normalized=1-distance/reach; float weight=normalized*normalized*(3-2*normalized)*Mathf.Clamp01(endStiffness);
                // Split over iterations the same way as the constraint strength, so with one
                // iteration pass equals weight.
                float pass=1-Mathf.Pow(1-weight,1f/iterations);
                ReinforceNode(i,start+startDirection*distance,pass);
                ReinforceNode(builtSegments-i,end+endDirection*distance,pass);
            }
        }
        private void ReinforceNode(int index,Vector3 target,float strength)
        {
            Vector3 correction=(target-positions[index])*strength;
            // Moving previous by the same amount keeps the correction from adding velocity.
            positions[index]+=correction; previous[index]+=correction;
        }
        private void Constrain(int a,int b,float length,float strength)
        {
            Vector3 delta=positions[b]-positions[a]; float distance=delta.magnitude;
            if(distance<1e-6f)return;
            // Pinned endpoints get weight 0, so the whole correction goes to the free node.
            float aw=a==0?0:1, bw=b==builtSegments?0:1;
            Vector3 correction=delta*((distance-length)/distance*strength/(aw+bw));
            positions[a]+=correction*aw; positions[b]-=correction*bw;
        }
        private bool Ignore(Collider col)
        {
            // Triggers and colliders listed in ignoreColliders never push the hose.
            if(col==null||col.isTrigger)return true;
            for(int i=0;ignoreColliders!=null&&i<ignoreColliders.Length;i++)if(ignoreColliders[i]==col)return true;
            return false;
        }
        private void Collide(int i)
        {
            float radius=Mathf.Max(.001f,thickness*.5f);
            // The sweep follows the node's motion during this substep.
            Vector3 travel=positions[i]-previous[i]; float dist=travel.magnitude;
            if(dist>1e-5f)
            {
                // Sweeping from the previous position catches thin colliders that a fast node
                // would jump over between steps. Zero-distance hits, which come from already
                // touching at the start and carry no contact point, are left to the overlap pass.
                int n=Physics.SphereCastNonAlloc(previous[i],radius,travel/dist,sweepHits,dist,collisionLayers,QueryTriggerInteraction.Ignore);
                int best=-1; float bestDist=float.PositiveInfinity;
                // Keeps the nearest hit that is not ignored and has a positive distance.
                for(int h=0;h<n;h++)if(!Ignore(sweepHits[h].collider)&&sweepHits[h].distance>1e-6f&&sweepHits[h].distance<bestDist){best=h;bestDist=sweepHits[h].distance;}
                // The node is placed one radius plus a millimetre off the hit surface.
                if(best>=0){RaycastHit hit=sweepHits[best];Resolve(i,hit.point+hit.normal*(radius+.001f),hit.normal,hit.collider);}
            }
            int count=Physics.OverlapSphereNonAlloc(positions[i],radius,overlaps,collisionLayers,QueryTriggerInteraction.Ignore);
            for(int h=0;h<count;h++)
            {
                Collider col=overlaps[h];if(Ignore(col))continue;
                // ClosestPoint only supports box, sphere, capsule and convex mesh colliders, so
                // other colliders are left to the sweep.
                if(col is not BoxCollider&&col is not SphereCollider&&col is not CapsuleCollider&&(col is not MeshCollider meshCollider||!meshCollider.convex))continue;
                Vector3 closest=col.ClosestPoint(positions[i]);
                Vector3 normal=positions[i]-closest;
                // When the node centre lies inside the collider, ClosestPoint returns the node
                // itself, so the push is taken outward from the bounds centre by querying from a
                // point outside the bounds.
                if(normal.sqrMagnitude<1e-6f){normal=positions[i]-col.bounds.center;if(normal.sqrMagnitude<1e-6f)normal=Vector3.up;closest=col.ClosestPoint(col.bounds.center+normal.normalized*(col.bounds.extents.magnitude+radius));}
                normal.Normalize(); Resolve(i,closest+normal*(radius+.001f),normal,col);
            }
        }
        private void Resolve(int i,Vector3 point,Vector3 normal,Collider collider)
        {
            // Resolve places the node on the surface and rewrites previous so the implied velocity
            // becomes the body's motion plus the tangential slip.
            Vector3 displacement=positions[i]-previous[i];
            Rigidbody body=collider.attachedRigidbody;
            // The collider body's motion over one substep, so a node resting on a moving body is
            // carried along.
            Vector3 relative=body!=null?body.GetPointVelocity(point)*lastStep:Vector3.zero;
            Vector3 inputSlip=displacement-relative;
            // Removes only the part of the slip pointing into the surface; motion away from it is
            // kept.
            inputSlip -= normal*Mathf.Min(0,Vector3.Dot(inputSlip,normal));
            // Friction 1 cancels all tangential slip, friction 0 keeps it all.
            Vector3 tangential=Vector3.Lerp(inputSlip,Vector3.Project(inputSlip,normal),Mathf.Clamp01(friction));
            positions[i]=point;
            previous[i]=point-(relative+tangential);
        }
        private void LateUpdate()
        {
            if(!Prepare())return;
            // In edit mode the shape is rebuilt each frame and end reinforcement is applied once,
            // with no simulation.
            if(!Application.isPlaying){Initialize();
                float rest=hoseLength>0?Mathf.Max(.02f,hoseLength):autoLength; ReinforceEnds(startPoint.position,endPoint.position,Mathf.Max(rest,Vector3.Distance(startPoint.position,endPoint.position)*1.001f)/builtSegments,1);}
            // Endpoints may have moved since the last fixed step, so they are snapped before
            // drawing.
            positions[0]=startPoint.position;positions[builtSegments]=endPoint.position;
            BuildMesh();
        }
        private Vector3 Tangent(int i)
        {
            // Central difference, clamped at the ends, with forward as the fallback when the
            // neighbours coincide.
            Vector3 tangent=positions[Mathf.Min(i+1,builtSegments)]-positions[Mathf.Max(i-1,0)];
            return tangent.sqrMagnitude>1e-7f?tangent.normalized:Vector3.forward;
        }
        private void BuildMesh()
        {
            float radius=Mathf.Max(.001f,thickness*.5f);
            float distance=0;
            // The first ring's frame is seeded from startPoint.up, with world axes as fallbacks
            // when the tangent is parallel to it.
            Vector3 previousTangent=Tangent(0), normal=Vector3.Cross(previousTangent,startPoint.up);
            if(normal.sqrMagnitude<1e-4f)normal=Vector3.Cross(previousTangent,Vector3.right);
            if(normal.sqrMagnitude<1e-4f)normal=Vector3.Cross(previousTangent,Vector3.forward);
            normal.Normalize();
            Vector3 lastTangent=previousTangent;
            Matrix4x4 inverseTranspose = transform.localToWorldMatrix.transpose;
            for(int ring=0;ring<=builtSegments;ring++)
            {
                Vector3 tangent=Tangent(ring);
                // Rotating the previous normal by the turn between tangents carries the frame
                // along the curve so the tube does not twist.
                normal=Quaternion.FromToRotation(lastTangent,tangent)*normal;
                // Removes any tangent component that drift left, keeping the frame orthogonal.
                normal=(normal-tangent*Vector3.Dot(normal,tangent)).normalized;
                if(normal.sqrMagnitude<1e-4f)
                {
                    Vector3 reference = Mathf.Abs(tangent.y)<.9f?Vector3.up:Vector3.right;
                    normal=Vector3.Cross(tangent,reference).normalized;
                }
                Vector3 binormal=Vector3.Cross(tangent,normal).normalized;
                // Accumulated arc length drives the v texture coordinate.
                if(ring>0)distance+=Vector3.Distance(positions[ring],positions[ring-1]);
                for(int side=0;side<=builtSides;side++)
                {
                    float angle = side*Mathf.PI*2/builtSides;
                    Vector3 offset = (normal*Mathf.Cos(angle)+binormal*Mathf.Sin(angle));
                    int vertex=ring*(builtSides+1)+side;
                    // World positions are converted into this object's local space, matching the
                    // child render object parented with an identity local transform.
                    vertices[vertex]=transform.InverseTransformPoint(positions[ring]+offset*radius);
                    normals[vertex]=inverseTranspose.MultiplyVector(offset).normalized;
                    // v counts texture repeats along the hose; .25 means one repeat per quarter
                    // unit.
                    uv[vertex]=new Vector2(side/(float)builtSides,distance/Mathf.Max(.01f,textureMetersPerRepeat));
                }
                if(builtCaps && (ring==0||ring==builtSegments))
                {
                    // Cap data sits after all ring vertices, with the start cap first and the end
                    // cap sides+2 vertices later.
                    int center=(builtSegments+1)*(builtSides+1)+(ring!=0?builtSides+2:0);
                    Vector3 capNormal=inverseTranspose.MultiplyVector(tangent*(ring!=0?1:-1)).normalized;
                    vertices[center]=transform.InverseTransformPoint(positions[ring]); normals[center]=capNormal; uv[center]=Vector2.one*.5f;
                    for(int side=0;side<=builtSides;side++)
                    {
                        // Rim vertices copy the ring positions but use the flat cap normal, giving
                        // a hard edge.
                        vertices[center+1+side]=vertices[ring*(builtSides+1)+side]; normals[center+1+side]=capNormal;
                        float angle=side*Mathf.PI*2/builtSides;
                        uv[center+1+side]=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*.5f+Vector2.one*.5f;
                    }
                }
                lastTangent=tangent;
            }
            mesh.vertices=vertices;mesh.normals=normals;mesh.uv=uv;mesh.triangles=triangles;mesh.RecalculateBounds();
        }
        private void OnDisable(){Release();}
        private void OnDestroy(){Release();}
        private void DestroyOwned(Object obj)
        {
            if(obj==null)return;
            // Destroy is deferred in play mode; edit mode needs DestroyImmediate.
            if(Application.isPlaying)Destroy(obj); else DestroyImmediate(obj);
        }
        private void Release()
        {
            DestroyOwned(renderObject); DestroyOwned(mesh); DestroyOwned(fallback);
            renderObject=null;mesh=null;meshRenderer=null;fallback=null;initialized=false;
        }
    }
}
