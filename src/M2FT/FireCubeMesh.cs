/*
 * Builds a box mesh centred on the origin with the given size, using four unshared vertices per
 * face so each face gets flat normals and its own 0..1 UVs.
 */
using UnityEngine;

namespace M2FT
{
    public static class FireCubeMesh
    {
        public static Mesh Create(Vector3 size)
        {
            // Each axis is at least .001, so the box never collapses flat.
            size = new Vector3(Mathf.Max(.001f,size.x),Mathf.Max(.001f,size.y),Mathf.Max(.001f,size.z));
            Vector3[] vertices=new Vector3[24], normals=new Vector3[24];
            Vector2[] uv=new Vector2[24];
            int[] triangles=new int[36];
            Vector3[] directions={Vector3.right,Vector3.left,Vector3.up,Vector3.down,Vector3.forward,Vector3.back};
            for(int face=0;face<6;face++)
            {
                Vector3 normal=directions[face];
                // Top and bottom faces use forward instead of up as the reference, because up is
                // parallel to their normals.
                Vector3 axisA=Vector3.Cross(Mathf.Abs(normal.y)>.5f?Vector3.forward:Vector3.up,normal);
                Vector3 axisB=Vector3.Cross(normal,axisA);
                for(int corner=0;corner<4;corner++)
                {
                    float a=corner==0||corner==3?-1:1, b=corner>=2?1:-1;
                    int v=face*4+corner;
                    // Each corner is the face centre plus or minus half of both in-plane axes,
                    // scaled by size.
                    vertices[v]=Vector3.Scale((normal+axisA*a+axisB*b)*.5f,size);
                    normals[v]=normal; uv[v]=new Vector2((a+1)*.5f,(b+1)*.5f);
                }
                int vb=face*4, ti=face*6;
                // Two triangles per face share the corners vb and vb+2.
                triangles[ti]=vb;triangles[ti+1]=vb+1;triangles[ti+2]=vb+2;
                triangles[ti+3]=vb;triangles[ti+4]=vb+2;triangles[ti+5]=vb+3;
            }
            Mesh mesh=new Mesh();
            mesh.name="M2FT fire cube";
            mesh.vertices=vertices; mesh.normals=normals; mesh.uv=uv; mesh.triangles=triangles;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
