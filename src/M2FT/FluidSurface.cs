/*
 * Builds a surface mesh from ellipsoidal particles. Each particle's kernel is first splatted into
 * a sparse world-space grid of values and gradient normals, and every cell touching a sample at or
 * above iso is collected. Each cell is then split into six tetrahedra, and triangles are cut where
 * values cross iso. Edge vertices are cached so neighbouring triangles share indices. Both stages
 * run under a millisecond budget and size caps, and if either aborts, the mesh is left as it was
 * and Build returns false.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
namespace M2FT
{ public sealed class FluidSurface
  { static readonly int[,]corners=new int[,]{{0,0,0},{1,0,0},{1,1,0},{0,1,0},{0,0,1},{1,0,1},{1,1,1},{0,1,1}};
    /// <summary>
    /// Six tetrahedra all share the cube diagonal from corner 0 to corner 6 and together fill the
    /// cube.
    /// </summary>
    static readonly int[,]tetra=new int[,]{{0,5,1,6},{0,1,2,6},{0,2,3,6},{0,3,7,6},{0,7,4,6},{0,4,5,6}};
    struct Key:System.IEquatable<Key>{public int x,y,z;public Key(int a,int b,int c){x=a;y=b;z=c;}public bool Equals(Key b){return x==b.x&&y==b.y&&z==b.z;}public override bool Equals(object b){return b is Key&&Equals((Key)b);}public override int GetHashCode(){return x*73856093^y*19349663^z*83492791;}}
    /// <summary>
    /// Endpoints are sorted so that an edge gets the same key from whichever cell or direction
    /// reaches it, which lets adjacent cells reuse one vertex.
    /// </summary>
    struct EdgeKey:System.IEquatable<EdgeKey>{public Key a,b;public EdgeKey(Key first,Key second){bool ordered=first.x>second.x||(first.x==second.x&&(first.y>second.y||(first.y==second.y&&first.z>second.z)));a=ordered?second:first;b=ordered?first:second;}public bool Equals(EdgeKey other){return a.Equals(other.a)&&b.Equals(other.b);}public override bool Equals(object other){return other is EdgeKey&&Equals((EdgeKey)other);}public override int GetHashCode(){return a.GetHashCode()*397^b.GetHashCode();}}
    struct Sample{public float value;public Vector3 normal;}
    public struct Particle{public Vector3 position,scale;public Quaternion rotation;}
    struct Vertex{public Vector3 p,n;public int index;}
    readonly Dictionary<Key,Sample> field=new Dictionary<Key,Sample>(); readonly HashSet<Key> cells=new HashSet<Key>();
    /// <summary>
    /// Scratch arrays are reused for every cell, and outward is set per tetrahedron before Triangle
    /// reads it.
    /// </summary>
    readonly List<Vector3> vertices=new List<Vector3>(),normals=new List<Vector3>(); readonly List<Vector2> uv=new List<Vector2>(); readonly List<int> triangles=new List<int>(); readonly Dictionary<EdgeKey,Vertex> edgeCache=new Dictionary<EdgeKey,Vertex>(); readonly Key[]cornerKeys=new Key[8]; readonly Vector3[] p=new Vector3[8],n=new Vector3[8]; readonly float[] f=new float[8]; readonly int[] inside=new int[4],outside=new int[4]; Vector3 outward;
    // Matrices that map world-space surface points and normals into the transform's local space.
    Matrix4x4 worldToLocal, normalToLocal;
    /// <summary>
    /// A value of zero or less disables the budget check.
    /// </summary>
    public float BudgetMilliseconds=4f;
    public double LastBuildMilliseconds{get;private set;}
    /// <summary>
    /// Set only on a successful build, so it describes the mesh currently shown.
    /// </summary>
    public float EffectiveSpacing{get;private set;}
    readonly Stopwatch timer=new Stopwatch();
    bool OverBudget(){return BudgetMilliseconds>0f&&timer.Elapsed.TotalMilliseconds>BudgetMilliseconds;}
    Vertex Edge(int a,int b,float iso)
    { EdgeKey key=new EdgeKey(cornerKeys[a],cornerKeys[b]); Vertex cached; if(edgeCache.TryGetValue(key,out cached))return cached;
      // Edge is only called between an inside and an outside corner, so the values differ and the
      // division is safe. For example, with values 0.8 and 0.2 and an iso of 0.5, t is 0.5.
      float t=Mathf.Clamp01((iso-f[a])/(f[b]-f[a])); var v=new Vertex{p=Vector3.Lerp(p[a],p[b],t),n=Vector3.Lerp(n[a],n[b],t).normalized}; v.index=vertices.Count;
      // The UVs are a planar projection of world x and z.
      vertices.Add(worldToLocal.MultiplyPoint3x4(v.p)); normals.Add(normalToLocal.MultiplyVector(v.n).normalized); uv.Add(new Vector2(v.p.x,v.p.z));
      edgeCache[key]=v; return v;
    }
    void Triangle(Vertex a,Vertex b,Vertex c,Transform transform)
    { Vector3 normal=Vector3.Cross(b.p-a.p,c.p-a.p); if(normal.sqrMagnitude<1e-18f)return;
      // Swapping two vertices makes the face normal point from the inside corners toward the
      // outside ones.
      if(Vector3.Dot(normal,outward)<0f){Vertex t=b;b=c;c=t;}
      triangles.Add(a.index);triangles.Add(b.index);triangles.Add(c.index);
    }
    public bool Build(List<Particle> particles,Mesh mesh,Transform transform,float spacing,float iso)
    { worldToLocal=transform.worldToLocalMatrix;normalToLocal=transform.localToWorldMatrix.transpose;
      timer.Reset();timer.Start();
      bool built=BuildField(particles,spacing,iso)&&Polygonize(transform,spacing,iso);
      if(built)
      { EffectiveSpacing=spacing; mesh.Clear(); mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0,uv); mesh.SetTriangles(triangles,0); mesh.RecalculateBounds(); }
      timer.Stop(); LastBuildMilliseconds=timer.Elapsed.TotalMilliseconds; return built;
    }
    bool BuildField(List<Particle> particles,float spacing,float iso)
    { field.Clear(); cells.Clear(); int batch=0;
      foreach(var particle in particles)
      { var scale=particle.scale; if(scale.x<=0f||scale.y<=0f||scale.z<=0f) continue;
        bool sphere=scale.x==scale.y&&scale.y==scale.z; var inverse2=new Vector3(1f/(scale.x*scale.x),1f/(scale.y*scale.y),1f/(scale.z*scale.z));
        Vector3 center=particle.position; Quaternion rotation=Quaternion.Inverse(particle.rotation); var col0=particle.rotation*new Vector3(scale.x,0,0);var col1=particle.rotation*new Vector3(0,scale.y,0);var col2=particle.rotation*new Vector3(0,0,scale.z);
        // Each axis of the world bounding box is the length of a row of rotation times scale. An
        // unrotated scale of (1,2,3) gives (1,2,3).
        var worldExtent=new Vector3(Mathf.Sqrt(col0.x*col0.x+col1.x*col1.x+col2.x*col2.x),Mathf.Sqrt(col0.y*col0.y+col1.y*col1.y+col2.y*col2.y),Mathf.Sqrt(col0.z*col0.z+col1.z*col1.z+col2.z*col2.z));
        // For example, a center x of 0.5, an extent of 0.3 and a spacing of 0.25 give an index
        // range from 0 to 4.
        int x0=Mathf.FloorToInt((center.x-worldExtent.x)/spacing),x1=Mathf.CeilToInt((center.x+worldExtent.x)/spacing),y0=Mathf.FloorToInt((center.y-worldExtent.y)/spacing),y1=Mathf.CeilToInt((center.y+worldExtent.y)/spacing),z0=Mathf.FloorToInt((center.z-worldExtent.z)/spacing),z1=Mathf.CeilToInt((center.z+worldExtent.z)/spacing);
        for(int i=x0;i<=x1;i++)for(int j=y0;j<=y1;j++)for(int k=z0;k<=z1;k++)
        { if((++batch&1023)==0&&OverBudget())return false;
          Vector3 local=new Vector3(i,j,k)*spacing-center; if(!sphere)local=rotation*local;
          // r2 is the squared ellipsoid distance. Grid points with r2 of 1 or more lie outside the
          // particle and get nothing.
          Vector3 reciprocal=new Vector3(local.x*inverse2.x,local.y*inverse2.y,local.z*inverse2.z); float r2=Vector3.Dot(local,reciprocal); if(r2>=1f)continue;
          // The kernel (1-r2)^3 is 1 at the center and falls to 0 at the surface. A key that is
          // missing starts as a zero sample.
          float falloff=1f-r2; Key key=new Key(i,j,k); Sample sample; field.TryGetValue(key,out sample); sample.value+=falloff*falloff*falloff;
          // This term is the negative gradient of the kernel, so the summed normals point outward.
          // Non-spheres rotate it back to world space.
          sample.normal+=(sphere?reciprocal:particle.rotation*reciprocal)*(6f*falloff*falloff); field[key]=sample;
          if(field.Count>160000)return false;
        }
      }
      // A cell is keyed by its minimum corner, so a sample at or above iso belongs to the eight
      // cells offset by -1 to 0 on each axis.
      foreach(var pair in field){ if(pair.Value.value<iso)continue; var key=pair.Key; for(int dx=-1;dx<=0;dx++)for(int dy=-1;dy<=0;dy++)for(int dz=-1;dz<=0;dz++)cells.Add(new Key(key.x+dx,key.y+dy,key.z+dz)); if(cells.Count>160000||(++batch&255)==0&&OverBudget())return false; }
      return true;
    }
    bool Polygonize(Transform transform,float spacing,float iso)
    { vertices.Clear();normals.Clear();uv.Clear();triangles.Clear(); edgeCache.Clear(); int batch=0;
      foreach(var cell in cells)
      { if((++batch&127)==0&&OverBudget())return false;
        int caseIndex=0; for(int i=0;i<8;i++)
        { var k=new Key(cell.x+corners[i,0],cell.y+corners[i,1],cell.z+corners[i,2]); cornerKeys[i]=k; Sample s; field.TryGetValue(k,out s); f[i]=s.value; if(s.value>=iso)caseIndex|=1<<i; n[i]=s.normal; p[i]=new Vector3(k.x,k.y,k.z)*spacing; }
        if(caseIndex==0||caseIndex==255)continue;
        for(int tetraIndex=0;tetraIndex<6;tetraIndex++)
        { int ins=0,outs=0; for(int corner=0;corner<4;corner++){int c=tetra[tetraIndex,corner];if(f[c]>=iso)inside[ins++]=c;else outside[outs++]=c;}
          // The outward direction runs from the average of the inside corners to the average of
          // the outside corners.
          if(ins==0||ins==4)continue; Vector3 innerAverage=Vector3.zero,outerAverage=Vector3.zero; for(int i=0;i<ins;i++)innerAverage+=p[inside[i]]; for(int i=0;i<outs;i++)outerAverage+=p[outside[i]]; outward=outerAverage/outs-innerAverage/ins;
          if(ins==1)Triangle(Edge(inside[0],outside[0],iso),Edge(inside[0],outside[1],iso),Edge(inside[0],outside[2],iso),transform);
          else if(ins==3)Triangle(Edge(outside[0],inside[0],iso),Edge(outside[0],inside[1],iso),Edge(outside[0],inside[2],iso),transform);
          else { var a=Edge(inside[0],outside[0],iso);var b=Edge(inside[0],outside[1],iso);var c=Edge(inside[1],outside[0],iso);var d=Edge(inside[1],outside[1],iso);Triangle(a,b,c,transform);Triangle(b,d,c,transform);}
          // The vertex cap stays below the 65535 limit of Unity's default 16-bit mesh indices.
          if(vertices.Count>60000||triangles.Count>240000)return false;
        }
      }
      return true;
    }
  }
}
