/*
 * Renumbers a triangle index list into a compact vertex set and gathers per-vertex data in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RexSkinPack {
    public sealed class MeshPartition {
        public readonly int[] SourceVertices; public readonly int[] Triangles;
        public MeshPartition(int[] sourceTriangles) {
            var map = new Dictionary<int,int>(); var order = new List<int>(); Triangles = new int[sourceTriangles.Length];
            // Example: [5,2,5] yields SourceVertices [5,2] and Triangles [0,1,0]; a negative index
            // throws.
            for (int i=0;i<sourceTriangles.Length;i++){ int v=sourceTriangles[i]; if(v<0) throw new ArgumentOutOfRangeException(nameof(sourceTriangles)); int local; if(!map.TryGetValue(v,out local)){ local=order.Count; map.Add(v,local); order.Add(v);} Triangles[i]=local; }
            SourceVertices=order.ToArray();
        }
        /// <summary>
        /// values must cover every index held in SourceVertices.
        /// </summary>
        public T[] Copy<T>(T[] values) { var r=new T[SourceVertices.Length]; for(int i=0;i<r.Length;i++) r[i]=values[SourceVertices[i]]; return r; }
    }
}
