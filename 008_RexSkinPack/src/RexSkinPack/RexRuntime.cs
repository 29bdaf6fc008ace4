/*
 * Builds skinned meshes from REX1/REX2 binary files and manages temporarily swapped references and
 * renderer-info lists. Read validates the whole file against a fixed 90-bone native skeleton plus
 * helper bones, then builds one multi-submesh Mesh. A caller assigns Materials and then calls
 * PrepareMaterialMeshes, which splits that mesh into one single-submesh mesh per material.
 * ReferenceOwnership writes a value and later puts the saved one back only if its own value is
 * still in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;

namespace RexSkinPack
{
    /// <summary>
    /// Holds a reference slot reached through a read and a write delegate, remembering what to
    /// restore.
    /// </summary>
    public sealed class ReferenceOwnership<T> where T : class
    {
        private readonly Func<T> read; private readonly Action<T> write; private readonly T previous; private readonly T owned; private bool active;
        /// <summary>
        /// Captures the slot's current value as the restoration target before the other constructor
        /// overwrites it.
        /// </summary>
        public ReferenceOwnership(Func<T> read, Action<T> write, T owned) : this(read, write, owned, read()) { }
        public ReferenceOwnership(Func<T> read, Action<T> write, T owned, T restorationTarget) { this.read = read; this.write = write; this.owned = owned; this.previous = restorationTarget; write(owned); active = true; }
        public T Previous { get { return previous; } }
        /// <summary>
        /// Restores at most once: if something else has replaced the owned value since, it leaves
        /// that value alone, deactivates and returns false.
        /// </summary>
        public bool Restore() { if (!active) return false; if (!ReferenceEquals(read(), owned)) { active = false; return false; } write(previous); active = false; return true; }
    }
    public static class RendererInfoOwnership
    {
        /// <summary>
        /// Keeps, in order, only the entries whose renderer is not in the owned list.
        /// </summary>
        public static TInfo[] Remove<TInfo, TRenderer>(TInfo[] current, IList<TRenderer> owned, Func<TInfo, TRenderer> renderer) { return current.Where(info => !owned.Contains(renderer(info))).ToArray(); }
        /// <summary>
        /// Returns current unchanged when every owned renderer appears exactly once. Otherwise, for
        /// owned [A,B] with A listed twice and B absent, it drops both A entries and appends
        /// create(0) and create(1).
        /// </summary>
        public static TInfo[] Reconcile<TInfo, TRenderer>(TInfo[] current, IList<TRenderer> owned, Func<TInfo, TRenderer> renderer, Func<int, TInfo> create) { if (owned.All(item => current.Count(info => EqualityComparer<TRenderer>.Default.Equals(renderer(info), item)) == 1)) return current; return Remove(current, owned, renderer).Concat(Enumerable.Range(0, owned.Count).Select(create)).ToArray(); }
    }
    public sealed class RexRigDefinition
    {
        /// <summary>
        /// Mesh-keyed registry of definitions.
        /// </summary>
        public static readonly Dictionary<Mesh, RexRigDefinition> Registered = new Dictionary<Mesh, RexRigDefinition>();
        public Mesh Mesh; public Mesh NativeReference; public Material NativeMaterial; public Material[] Materials; public Mesh[] MaterialMeshes; public Func<RexPoseSolver> CreateSolver; public M4 RendererToAuthor; public string[] Names; public Matrix4x4[] HelperBindposes;
        /// <summary>
        /// Materials must be assigned first, one per submesh. A single material reuses Mesh.
        /// Otherwise each submesh's triangles become a separate mesh that shares the bindposes and
        /// the source bounds. Mesh then points at part 0 and the source is destroyed. Afterwards
        /// Mesh has one submesh, so a second call with several materials throws.
        /// </summary>
        public void PrepareMaterialMeshes() { if (Materials == null || Materials.Length != Mesh.subMeshCount) throw new InvalidOperationException("Material/submesh mismatch"); if (Materials.Length == 1) { MaterialMeshes = new[] { Mesh }; return; } var source = Mesh; var v=source.vertices; var n=source.normals; var t=source.tangents; var u=source.uv; var w=source.boneWeights; var bind=source.bindposes; MaterialMeshes = new Mesh[Materials.Length]; for(int material=0;material<Materials.Length;material++){ var partition=new MeshPartition(source.GetTriangles(material)); var part=new Mesh{name=source.name+"_Material"+material,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32}; part.vertices=partition.Copy(v); part.normals=partition.Copy(n); part.tangents=partition.Copy(t); part.uv=partition.Copy(u); part.boneWeights=partition.Copy(w); part.bindposes=bind; part.subMeshCount=1; part.SetTriangles(partition.Triangles,0,false); part.bounds=source.bounds; MaterialMeshes[material]=part;} Mesh=MaterialMeshes[0]; UnityEngine.Object.Destroy(source); }
        /// <summary>
        /// Rejects NaN or infinite values; Vec reads x, y, z in that order.
        /// </summary>
        private static float Finite(float x){if(float.IsNaN(x)||float.IsInfinity(x)) throw new InvalidDataException("Nonfinite mesh value"); return x;} private static Vector3 Vec(BinaryReader r){return new Vector3(Finite(r.ReadSingle()),Finite(r.ReadSingle()),Finite(r.ReadSingle()));}
        /// <summary>
        /// Counts are checked before any arrays are allocated. The first 90 names must match native
        /// bone names and take the reference bindpose at that native index. The remaining 10 to 38
        /// names must start with REX_ and carry a row-major, non-singular 4x4 bind. Weights must be
        /// non-negative and sum to 1 within 1e-5, and normals must be unit length within 1e-3. REX2
        /// index counts split the index stream in order: counts 300 and 600 give submesh 0 indices
        /// 0 to 299 and submesh 1 the rest. The built mesh is destroyed if calibration is missing.
        /// Materials is left unset.
        /// </summary>
        public static RexRigDefinition Read(string path,SkinnedMeshRenderer native,Mesh reference,Func<RexPoseSolver> createSolver,M4 rendererToAuthor,string meshName){using(var r=new BinaryReader(File.OpenRead(path))){var m=new string(r.ReadChars(4));if(m!="REX1"&&m!="REX2")throw new InvalidDataException("Invalid REX mesh header");int vc=r.ReadInt32(),ic=r.ReadInt32(),bc=r.ReadInt32();if(vc<3||vc>200000||ic<3||ic>1200000||(ic%3)!=0||bc<100||bc>128||native.bones.Length!=90||reference.bindposes.Length!=90)throw new InvalidDataException("Unexpected REX dimensions");int[] submeshes;if(m=="REX2"){int count=r.ReadInt32();if(count<1||count>16)throw new InvalidDataException("Material count");submeshes=new int[count];long sum=0;for(int index=0;index<count;index++){int n=r.ReadInt32();if(n<3||(n%3)!=0||n>ic)throw new InvalidDataException("Submesh index count");submeshes[index]=n;sum+=n;}if(sum!=ic)throw new InvalidDataException("Submesh index sum");}else submeshes=new[]{ic}; var names=new string[bc];for(int i=0;i<bc;i++){int len=r.ReadInt32();if(len<1||len>128)throw new InvalidDataException("Bone name length");names[i]=new string(r.ReadChars(len));} if(names.Distinct().Count()!=bc)throw new InvalidDataException("Duplicate bone names");var map=native.bones.Select((b,i)=>new{b,i}).ToDictionary(x=>x.b.name,x=>x.i);var binds=new Matrix4x4[bc];for(int i=0;i<90;i++){int source;if(!map.TryGetValue(names[i],out source))throw new InvalidDataException("Native bone missing: "+names[i]);binds[i]=reference.bindposes[source];}var helper=new Matrix4x4[bc-90];for(int i=90;i<bc;i++){if(!names[i].StartsWith("REX_"))throw new InvalidDataException("Unexpected helper");var bind=new Matrix4x4();for(int row=0;row<4;row++)for(int col=0;col<4;col++)bind[row,col]=Finite(r.ReadSingle());if(Math.Abs(bind.determinant)<1e-8)throw new InvalidDataException("Singular helper bind");binds[i]=helper[i-90]=bind;}var vs=new Vector3[vc];var ns=new Vector3[vc];var uvs=new Vector2[vc];var bw=new BoneWeight[vc];for(int i=0;i<vc;i++){vs[i]=Vec(r);ns[i]=Vec(r);uvs[i]=new Vector2(Finite(r.ReadSingle()),Finite(r.ReadSingle()));var b=new[]{r.ReadInt32(),r.ReadInt32(),r.ReadInt32(),r.ReadInt32()};var w=new[]{Finite(r.ReadSingle()),Finite(r.ReadSingle()),Finite(r.ReadSingle()),Finite(r.ReadSingle())};if(b.Any(x=>x<0||x>=bc)||w.Any(x=>x<0)||Math.Abs(w.Sum()-1)>1e-5||Math.Abs(ns[i].magnitude-1)>1e-3)throw new InvalidDataException("Invalid weights or normal");bw[i]=new BoneWeight{boneIndex0=b[0],boneIndex1=b[1],boneIndex2=b[2],boneIndex3=b[3],weight0=w[0],weight1=w[1],weight2=w[2],weight3=w[3]};}var idx=new int[ic];for(int i=0;i<ic;i++){idx[i]=r.ReadInt32();if(idx[i]<0||idx[i]>=vc)throw new InvalidDataException("Triangle index");}if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Trailing mesh bytes");var mesh=new Mesh{name=meshName,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};mesh.vertices=vs;mesh.normals=ns;mesh.uv=uvs;mesh.boneWeights=bw;mesh.bindposes=binds;mesh.subMeshCount=submeshes.Length;int indexOffset=0;for(int submesh=0;submesh<submeshes.Length;submesh++){var partition=new int[submeshes[submesh]];Array.Copy(idx,indexOffset,partition,0,partition.Length);mesh.SetTriangles(partition,submesh,false);indexOffset+=partition.Length;}mesh.RecalculateBounds();mesh.RecalculateTangents();if(createSolver==null||rendererToAuthor==null){UnityEngine.Object.Destroy(mesh);throw new InvalidDataException("Missing source-specific rig calibration");}return new RexRigDefinition{Mesh=mesh,NativeReference=reference,Names=names,HelperBindposes=helper,CreateSolver=createSolver,RendererToAuthor=rendererToAuthor};}}
    }
}
