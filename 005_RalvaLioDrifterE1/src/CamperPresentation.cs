/*
 * Builds a cosmetic outfit from packed mesh bytes, then attaches it to a character model while one
 * skin is applied. CamperMeshData.Read checks the byte layout and CamperPayload.Read turns it into
 * a skinned Mesh. Each LateUpdate, CamperPresentation checks that the skin and meshes still match
 * and creates its gear renderers the first time they do. It then skins the swinging parts on the
 * CPU and bends them with a Pendulum per part. Release undoes every change whenever the match is
 * lost, the skin is reapplied or the component is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace RalvaLioDrifterE1{
internal static class CamperPayload{
internal static bool Finite(float f){return CamperMeshData.Finite(f);}
/// <summary>
/// Each vertex fills 8 consecutive floats (position, normal, uv) and 4 bone slots, so vertex i
/// starts at Values[i*8] and at Bones and Weights[i*4].
/// </summary>
internal static Mesh Read(byte[] bytes,string[] names,Matrix4x4[] binds,bool bag){
if(binds==null || binds.Length!=120) throw new InvalidDataException("Native bind count");
CamperMeshData m=CamperMeshData.Read(bytes,names,bag);int c=m.VertexCount;
var v=new Vector3[c];var n=new Vector3[c];var uv=new Vector2[c];var bw=new BoneWeight[c];
for(int i=0;i<c;i++){
int p=i*8,b=i*4;
v[i]=new Vector3(m.Values[p],m.Values[p+1],m.Values[p+2]);n[i]=new Vector3(m.Values[p+3],m.Values[p+4],m.Values[p+5]);uv[i]=new Vector2(m.Values[p+6],m.Values[p+7]);
bw[i]=new BoneWeight{boneIndex0=m.Bones[b],boneIndex1=m.Bones[b+1],boneIndex2=m.Bones[b+2],boneIndex3=m.Bones[b+3],weight0=m.Weights[b],weight1=m.Weights[b+1],weight2=m.Weights[b+2],weight3=m.Weights[b+3]};
}
// More than 65535 vertices cannot be addressed by 16-bit indices, so UInt32 is chosen; 70000
// vertices gives UInt32. The bind poses are cloned so later edits to the caller's array do not
// reach the mesh.
Mesh result=new Mesh{indexFormat=c>65535?UnityEngine.Rendering.IndexFormat.UInt32:UnityEngine.Rendering.IndexFormat.UInt16,vertices=v,normals=n,uv=uv,boneWeights=bw,bindposes=(Matrix4x4[])binds.Clone(),triangles=m.Indices};
result.RecalculateBounds();result.RecalculateTangents();return result;
}
}

public sealed class CamperPresentation:MonoBehaviour{
[SerializeField] SkinnedMeshRenderer body;[SerializeField] SkinnedMeshRenderer bag;
/// <summary>
/// acquired marks that gear objects exist and bounds were changed. dying makes the pendulums follow
/// their rest direction until Release clears it.
/// </summary>
ModelSkinController controller;CharacterModel character;bool subscribed;bool acquired;bool dying;
readonly List<Renderer> owned=new List<Renderer>();readonly List<GameObject> objects=new List<GameObject>();readonly List<Dynamic> dynamics=new List<Dynamic>();
/// <summary>
/// Per-bone skinning matrices for body and bag, rebuilt each frame. The saved bounds and offscreen
/// flags are restored by Release.
/// </summary>
Matrix4x4[] bodyWorld=new Matrix4x4[120],bagWorld=new Matrix4x4[120];Bounds bodyBounds,bagBounds;bool bodyOffscreen,bagOffscreen;
/// <summary>
/// A fixed 8-unit box, used so culling does not clip parts that the CPU moves outside the skinned
/// bounds.
/// </summary>
readonly Bounds expanded=new Bounds(new Vector3(0,1f,0),new Vector3(8,8,8));
internal void Configure(SkinnedMeshRenderer b,SkinnedMeshRenderer g){body=b;bag=g;}
void OnEnable(){Subscribe();}
/// <summary>
/// LateUpdate calls this every frame, so a missing ModelSkinController is retried until found. The
/// flag prevents a double subscription.
/// </summary>
void Subscribe(){if(subscribed)return;controller=GetComponent<ModelSkinController>();character=GetComponent<CharacterModel>();if(controller){controller.onSkinApplied+=Applied;subscribed=true;}}
void Applied(int index){Release();}
/// <summary>
/// True only while the runtime is ready, both renderers sit under this transform, the current skin
/// is the runtime's skin and both renderers still use the runtime's body and bag meshes.
/// </summary>
bool Own(){HappyCamper rt=HappyCamper.Instance;if(rt==null||!rt.Ready||controller==null||body==null||bag==null||!body.transform.IsChildOf(transform)||!bag.transform.IsChildOf(transform))return false;int i=controller.currentSkinIndex;return i>=0&&i<controller.skins.Length&&controller.skins[i]==rt.Skin&&body.sharedMesh==rt.Meshes["body"]&&bag.sharedMesh==rt.Meshes["bag"];}
/// <summary>
/// Slots must lie below 118 with 1 to 4 weights summing to 1 within 1e-4. maxAngle must be 0 to 45,
/// damping and stiffness 0 to 30, and the normal's squared length at least 0.5. Center must differ
/// from anchor so the swing axis has a length.
/// </summary>
internal static void ValidateMotion(HappyCamper.Motion s){
if(s.anchor==null||s.anchor.Length!=3||s.center==null||s.center.Length!=3||s.normal==null||s.normal.Length!=3||s.slots==null||s.weights==null||s.slots.Length!=s.weights.Length||s.slots.Length<1||s.slots.Length>4||s.slots.Any(i=>i<0||i>=118)||s.weights.Any(w=>!CamperPayload.Finite(w)||w<0)||Math.Abs(s.weights.Sum()-1f)>1e-4f||s.maxAngleDegrees<0||s.maxAngleDegrees>45||!CamperPayload.Finite(s.damping)||!CamperPayload.Finite(s.stiffness)||!CamperPayload.Finite(s.maxAngleDegrees)||s.damping<0||s.damping>30||s.stiffness<0||s.stiffness>30||V(s.normal).sqrMagnitude<0.5f||V(s.center).Equals(V(s.anchor))||s.anchor.Concat(s.center).Concat(s.normal).Any(f=>!CamperPayload.Finite(f))) throw new InvalidDataException("Invalid cosmetic motion "+s.id);
}
GameObject Child(string name,Transform parent){GameObject g=new GameObject("HappyCamper_"+name);g.layer=gameObject.layer;g.transform.SetParent(parent,false);objects.Add(g);return g;}
/// <summary>
/// Copies the body's RendererInfo, throwing if none exists, and swaps in the new renderer and the
/// gear material. forceUpdate makes the CharacterModel pick up the longer array.
/// </summary>
void AddInfo(Renderer r){HappyCamper rt=HappyCamper.Instance;owned.Add(r);CharacterModel.RendererInfo c=character.baseRendererInfos.First(i=>i.renderer==body);c.renderer=r;c.defaultMaterial=rt.Gear;c.ignoreOverlays=false;c.hideOnDeath=false;character.baseRendererInfos=character.baseRendererInfos.Concat(new[]{c}).ToArray();character.forceUpdate=true;}
void Acquire(){HappyCamper rt=HappyCamper.Instance;rt.Validate(gameObject,body);rt.Validate(gameObject,bag);if(character==null)throw new InvalidOperationException("CharacterModel missing");
// The original bounds and offscreen flags are saved before they are overwritten, so Release can
// put them back.
bodyBounds=body.localBounds;bagBounds=bag.localBounds;bodyOffscreen=body.updateWhenOffscreen;bagOffscreen=bag.updateWhenOffscreen;body.localBounds=bag.localBounds=expanded;body.updateWhenOffscreen=bag.updateWhenOffscreen=true;acquired=true;dying=false;
// The body gear shares the body's bones and root bone, so it deforms with the body on the GPU. As
// the first renderer added to owned, it is owned[0] in LateUpdate.
GameObject bgo=Child("body-gear",body.transform);SkinnedMeshRenderer gear=bgo.AddComponent<SkinnedMeshRenderer>();gear.sharedMesh=rt.Meshes["body-gear"];gear.bones=body.bones;gear.rootBone=body.rootBone;gear.sharedMaterial=rt.Gear;gear.localBounds=expanded;gear.updateWhenOffscreen=true;gear.shadowCastingMode=body.shadowCastingMode;gear.receiveShadows=body.receiveShadows;AddInfo(gear);
// Each motion part gets a private copy of its mesh, marked dynamic because its vertices are
// rewritten every frame. Single throws unless exactly one part has the same id.
foreach(HappyCamper.Motion spec in rt.Data.motion){HappyCamper.Part part=rt.Data.parts.Single(a=>a.id==spec.id);Mesh source=rt.Meshes[spec.id];GameObject go=Child(spec.id,transform);MeshFilter mf=go.AddComponent<MeshFilter>();MeshRenderer mr=go.AddComponent<MeshRenderer>();Mesh actor=Instantiate(source);actor.name=source.name+"_actor";actor.MarkDynamic();mf.sharedMesh=actor;mr.sharedMaterial=rt.Gear;mr.shadowCastingMode=body.shadowCastingMode;mr.receiveShadows=body.receiveShadows;Dynamic dyn=new Dynamic{Spec=spec,Bag=part.isBag,Mesh=actor,Renderer=mr,Source=source.vertices,Normals=source.normals,Weights=source.boneWeights,Points=new Vector3[source.vertexCount],OutNormals=new Vector3[source.vertexCount]};
// Vertices with identical BoneWeight values share one index, so blended matrices and normal
// matrices are built once per distinct weight set, not once per vertex.
var u=new Dictionary<BoneWeight,int>();var uniq=new List<BoneWeight>();dyn.WeightMap=new int[dyn.Weights.Length];for(int i=0;i<dyn.Weights.Length;i++){int idx;if(!u.TryGetValue(dyn.Weights[i],out idx)){idx=uniq.Count;u.Add(dyn.Weights[i],idx);uniq.Add(dyn.Weights[i]);}dyn.WeightMap[i]=idx;}dyn.UniqueWeights=uniq.ToArray();dyn.Blends=new Matrix4x4[uniq.Count];dyn.NormalX=new Vector3[uniq.Count];dyn.NormalY=new Vector3[uniq.Count];dyn.NormalZ=new Vector3[uniq.Count];dynamics.Add(dyn);AddInfo(mr);}}

/// <summary>
/// Returns at once when nothing is held. Bounds and offscreen flags are restored only while they
/// still hold the values Acquire set, so changes made by other code are kept.
/// </summary>
void Release(){if(!acquired&&owned.Count==0)return;if(character!=null){HashSet<Renderer> refs=new HashSet<Renderer>(owned);character.baseRendererInfos=character.baseRendererInfos.Where(i=>!refs.Contains(i.renderer)).ToArray();character.forceUpdate=true;}foreach(Dynamic d in dynamics)if(d.Mesh)Destroy(d.Mesh);foreach(GameObject g in objects)if(g){g.SetActive(false);Destroy(g);}dynamics.Clear();objects.Clear();owned.Clear();if(body){if(body.localBounds==expanded)body.localBounds=bodyBounds;if(body.updateWhenOffscreen)body.updateWhenOffscreen=bodyOffscreen;}if(bag){if(bag.localBounds==expanded)bag.localBounds=bagBounds;if(bag.updateWhenOffscreen)bag.updateWhenOffscreen=bagOffscreen;}acquired=false;dying=false;}
sealed class Dynamic{public HappyCamper.Motion Spec;public bool Bag;public Mesh Mesh;public MeshRenderer Renderer;public Vector3[] Source;public Vector3[] Normals;public Vector3[] Points;public Vector3[] OutNormals;public Pendulum Solver=new Pendulum();public BoneWeight[] Weights,UniqueWeights;public int[] WeightMap;public Matrix4x4[] Blends;public Vector3[] NormalX,NormalY,NormalZ;public Vector3 PreviousFrameAnchor;public bool FrameReady;}

static Vector3 V(float[] a){return new Vector3(a[0],a[1],a[2]);}
/// <summary>
/// Blends the chosen bone matrices element by element with the motion weights. With slots {3,5} and
/// weights {0.25,0.75}, each element is 0.25·m3 + 0.75·m5.
/// </summary>
static Matrix4x4 Frame(HappyCamper.Motion spec,Matrix4x4[] matrices){Matrix4x4 result=default(Matrix4x4);
for(int i=0;i<spec.slots.Length;i++)for(int j=0;j<16;j++)result[j]+=matrices[spec.slots[i]][j]*spec.weights[i];return result;}
static Vector3 Skin(Vector3 v,BoneWeight w,Matrix4x4[] m,bool normal){return (normal?m[w.boneIndex0].MultiplyVector(v):m[w.boneIndex0].MultiplyPoint3x4(v))*w.weight0+(normal?m[w.boneIndex1].MultiplyVector(v):m[w.boneIndex1].MultiplyPoint3x4(v))*w.weight1+(normal?m[w.boneIndex2].MultiplyVector(v):m[w.boneIndex2].MultiplyPoint3x4(v))*w.weight2+(normal?m[w.boneIndex3].MultiplyVector(v):m[w.boneIndex3].MultiplyPoint3x4(v))*w.weight3;}
/// <summary>
/// A failed Acquire rolls back, logs, and disables this component. OnDisable then releases again
/// and unsubscribes.
/// </summary>
void LateUpdate(){Subscribe();if(!Own()){Release();return;}if(!acquired){try{Acquire();}catch(Exception e){Release();UnityEngine.Debug.LogError("HAPPY_CAMPER_COSMETICS "+e);enabled=false;return;}}
HappyCamper rt=HappyCamper.Instance;
// Bone world matrix times bind pose maps bind-space vertices straight to world space. The loop
// assumes 120 bones on each renderer.
for(int i=0;i<120;i++){bodyWorld[i]=body.bones[i].localToWorldMatrix*rt.BodyBinds[i];bagWorld[i]=bag.bones[i].localToWorldMatrix*rt.BagBinds[i];}
// The transpose of localToWorld is the inverse-transpose of worldToLocal, the matrix that carries
// world normals into local space.
owned[0].enabled=body.enabled&&body.gameObject.activeInHierarchy;float dt=Time.deltaTime;Matrix4x4 wl=transform.worldToLocalMatrix,ll=transform.localToWorldMatrix,ln=ll.transpose;
foreach(Dynamic d in dynamics){
// A part is hidden when its renderer is off, its axis is shorter than 1e-5 or its frame matrix is
// near singular. The surface normal uses the inverse-transpose so that scaling does not tilt it.
bool visible=(d.Bag?bag:body).enabled&&(d.Bag?bag:body).gameObject.activeInHierarchy;d.Renderer.enabled=visible;if(!visible){d.FrameReady=false;d.Solver.Ready=false;continue;}Matrix4x4[] src=d.Bag?bagWorld:bodyWorld;Matrix4x4 f=Frame(d.Spec,src);Vector3 anchor=f.MultiplyPoint3x4(V(d.Spec.anchor)),center=f.MultiplyPoint3x4(V(d.Spec.center)),axis=center-anchor;float length=axis.magnitude;if(length<1e-5f||!CamperPayload.Finite(length)||Mathf.Abs(f.determinant)<1e-12f){d.Renderer.enabled=false;d.FrameReady=false;continue;}Vector3 basis=axis/length,normal=f.inverse.transpose.MultiplyVector(V(d.Spec.normal)).normalized;
// The solver restarts after a hidden frame, a frame over 0.15 s, an anchor jump over 1.5 units, or
// during death. Otherwise it substeps at about 120 Hz, capped at 12 steps; dt=0.02 gives
// ceil(2.4)=3 steps of about 0.0067 s along a lerped anchor. The NormalX, NormalY and NormalZ
// cross products over det are the columns of the blend's inverse-transpose. Each skinned point is
// then rotated about the anchor by the swing correction.
if(!d.FrameReady||dt>0.15f||Vector3.Distance(anchor,d.PreviousFrameAnchor)>1.5f||dying)d.Solver.Reset(anchor,basis);else if(dt>0){int n=Mathf.Clamp(Mathf.CeilToInt(dt*120f),1,12);for(int s=1;s<=n;s++)d.Solver.Step(Vector3.Lerp(d.PreviousFrameAnchor,anchor,s/(float)n),basis,normal,length,dt/n,d.Spec);}d.PreviousFrameAnchor=anchor;d.FrameReady=true;Quaternion correction=Quaternion.FromToRotation(basis,d.Solver.Direction);for(int u=0;u<d.UniqueWeights.Length;u++){BoneWeight w=d.UniqueWeights[u];Matrix4x4 m=default(Matrix4x4);for(int j=0;j<16;j++)m[j]=src[w.boneIndex0][j]*w.weight0+src[w.boneIndex1][j]*w.weight1+src[w.boneIndex2][j]*w.weight2+src[w.boneIndex3][j]*w.weight3;d.Blends[u]=m;Vector3 c0=m.GetColumn(0),c1=m.GetColumn(1),c2=m.GetColumn(2);float det=Vector3.Dot(c0,Vector3.Cross(c1,c2));if(Mathf.Abs(det)>1e-12f){d.NormalX[u]=Vector3.Cross(c1,c2)/det;d.NormalY[u]=Vector3.Cross(c2,c0)/det;d.NormalZ[u]=Vector3.Cross(c0,c1)/det;}else{d.NormalX[u]=c0;d.NormalY[u]=c1;d.NormalZ[u]=c2;}}for(int i=0;i<d.Source.Length;i++){int wi=d.WeightMap[i];Vector3 localPoint=d.Blends[wi].MultiplyPoint3x4(d.Source[i]);Vector3 normalIn=d.NormalX[wi]*d.Normals[i].x+d.NormalY[wi]*d.Normals[i].y+d.NormalZ[wi]*d.Normals[i].z;Vector3 world=anchor+correction*(localPoint-anchor);d.Points[i]=wl.MultiplyPoint3x4(world);d.OutNormals[i]=ln.MultiplyVector(correction*normalIn).normalized;}d.Mesh.vertices=d.Points;d.Mesh.normals=d.OutNormals;d.Mesh.RecalculateBounds();}
}
/// <summary>
/// Returns null when not owned. Otherwise it hides the bag parts, swaps in the death bag mesh and
/// returns the previous mesh for EndDeath.
/// </summary>
internal Mesh BeginDeath(){if(!Own())return null;dying=true;foreach(Dynamic d in dynamics){if(d.Bag)d.Renderer.enabled=false;}Mesh p=bag.sharedMesh;bag.sharedMesh=HappyCamper.Instance.Meshes["death-bag"];return p;}
/// <summary>
/// Restores the mesh only if the bag still shows the death mesh, so a mesh set in between is kept.
/// </summary>
internal void EndDeath(Mesh previous){HappyCamper rt=HappyCamper.Instance;if(previous&&bag&&rt&&bag.sharedMesh==rt.Meshes["death-bag"])bag.sharedMesh=previous;}
void OnDisable(){Release();if(subscribed&&controller)controller.onSkinApplied-=Applied;subscribed=false;}
void OnDestroy(){OnDisable();}
}

/// <summary>
/// Tracks a unit swing direction for one part, driven by anchor motion, gravity and a spring toward
/// the rest direction.
/// </summary>
internal sealed class Pendulum{
internal Vector3 Direction;internal Vector3 Velocity;internal Vector3 Previous;internal Vector3 AnchorVelocity;internal bool Ready;
/// <summary>
/// Setting Previous to the anchor makes the first step measure zero anchor velocity.
/// </summary>
internal void Reset(Vector3 anchor,Vector3 basis){Direction=basis.normalized;Velocity=AnchorVelocity=Vector3.zero;Previous=anchor;Ready=true;}
internal void Step(Vector3 anchor,Vector3 basis,Vector3 normal,float length,float dt,HappyCamper.Motion spec){
if(!Ready)Reset(anchor,basis);
// Anchor velocity and acceleration come from finite differences; acceleration is capped at 35 so a
// sudden jerk cannot fling the part.
Vector3 anchorVelocity=(anchor-Previous)/dt;Vector3 anchorAccel=Vector3.ClampMagnitude((anchorVelocity-AnchorVelocity)/dt,35f);Previous=anchor;AnchorVelocity=anchorVelocity;
// Dividing by length, with a floor of 0.08, makes short parts react more. Ids starting with
// "bow-loop" get a 20× spring pull, all others 8×.
Vector3 force=(new Vector3(0,-9.81f,0)-anchorAccel)/Mathf.Max(length,0.08f)+basis*spec.stiffness*(spec.id.StartsWith("bow-loop")?20f:8f);
// Only the tangential part of the force can swing a rigid pendulum, so the radial part is removed.
force-=Direction*Vector3.Dot(force,Direction);
// Exponential damping: with damping 10 and dt 0.01, velocity is scaled by e^-0.1 ≈ 0.905.
Velocity=(Velocity+force*dt)*Mathf.Exp(-spec.damping*dt);
Velocity-=Direction*Vector3.Dot(Velocity,Direction);
Direction=(Direction+Velocity*dt).normalized;
// Past maxAngle the direction is pinned to the cone edge and velocity is cut to a quarter.
if(Vector3.Angle(basis,Direction)>spec.maxAngleDegrees){Direction=Vector3.RotateTowards(basis,Direction,spec.maxAngleDegrees*Mathf.Deg2Rad,0f).normalized;Velocity*=0.25f;}
float limit=-0.005f/Mathf.Max(length,0.08f);
// Keeps the swing from moving further into the surface than the limit; length 0.1 gives limit
// -0.05. The direction is rebuilt with normal component h, and velocity into the surface is
// dropped.
if(Vector3.Dot(Direction-basis,normal)<limit){float h=Mathf.Clamp(Vector3.Dot(basis,normal)+limit,-1f,1f);Vector3 side=(Direction-normal*Vector3.Dot(Direction,normal)).normalized;if(side.sqrMagnitude<0.1f)side=Vector3.Cross(normal,Vector3.up).normalized;Direction=normal*h+side*Mathf.Sqrt(Mathf.Max(0f,1f-h*h));float into=Vector3.Dot(Velocity,normal);if(into<0f)Velocity-=normal*into;}
Velocity-=Direction*Vector3.Dot(Velocity,Direction);
}
}

/// <summary>
/// Holds one mesh parsed from bytes: 8 floats per vertex in Values, 4 bones and 4 weights per
/// vertex, and triangle indices.
/// </summary>
internal sealed class CamperMeshData{
public int VertexCount;public float[] Values;public float[] Weights;public int[] Bones;public int[] Indices;
public static bool Finite(float f){return !float.IsNaN(f)&&!float.IsInfinity(f);}
static float F(BinaryReader r){float v=r.ReadSingle();if(!Finite(v))throw new InvalidDataException("Nonfinite mesh value");return v;}
public static CamperMeshData Read(byte[] bytes,string[] names,bool bag){
using(BinaryReader r=new BinaryReader(new MemoryStream(bytes,false))){
if(new string(r.ReadChars(4))!="PWE1")throw new InvalidDataException("Mesh magic");
int vertices=r.ReadInt32(),indices=r.ReadInt32(),bones=r.ReadInt32();
if(vertices<3||vertices>300000||indices<3||indices>1800000||indices%3!=0||bones!=120||names==null||names.Length!=120)throw new InvalidDataException("Mesh dimensions");
// Each of the 120 bone names is a length-prefixed UTF-8 string of 1 to 128 bytes and must equal
// names[i] in order.
for(int i=0;i<bones;i++){int len=r.ReadInt32();if(len<1||len>128)throw new InvalidDataException("Bone string");byte[] s=r.ReadBytes(len);if(s.Length!=len||System.Text.Encoding.UTF8.GetString(s)!=names[i])throw new InvalidDataException("Bone order");}
// 64 bytes per vertex (8 floats, 4 ints, 4 floats) plus 4 per index must exactly fill the rest of
// the stream.
if(r.BaseStream.Length-r.BaseStream.Position!=vertices*64L+indices*4L)throw new InvalidDataException("Mesh byte length");
CamperMeshData m=new CamperMeshData{VertexCount=vertices,Values=new float[vertices*8],Bones=new int[vertices*4],Weights=new float[vertices*4],Indices=new int[indices]};
for(int v=0;v<vertices;v++){
for(int j=0;j<8;j++)m.Values[v*8+j]=F(r);
for(int j=0;j<4;j++){int bone=r.ReadInt32();if(bone<0||bone>=120)throw new InvalidDataException("Bone range");m.Bones[v*4+j]=bone;}
// Weights must lie in [0,1]. Any weight above 1e-7 may not use bone 118 or 119, and for the bag it
// must use a bone from 77 to 117.
float sum=0f;for(int j=0;j<4;j++){float w=F(r);int bone=m.Bones[v*4+j];if(w<0f||w>1f||w>1e-7f&&(bone>=118||bag&&(bone<77||bone>117)))throw new InvalidDataException("Forbidden weight");m.Weights[v*4+j]=w;sum+=w;}
// Weights must sum to 1 within 1e-4, and the normal's squared length must be at least 0.01.
float nx=m.Values[v*8+3],ny=m.Values[v*8+4],nz=m.Values[v*8+5];if(Math.Abs(sum-1f)>1e-4f||nx*nx+ny*ny+nz*nz<0.01f)throw new InvalidDataException("Normal/weight contract");
}
for(int i=0;i<indices;i++){int t=r.ReadInt32();if(t<0||t>=vertices)throw new InvalidDataException("Triangle range");m.Indices[i]=t;}
// A stream with extra bytes after the indices is rejected.
if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Trailing bytes");
return m;
}
}
}
}
