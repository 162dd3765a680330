/*
 * Spawns short-lived debris chunks and grains when the terrain is cut, then moves them by hand
 * each frame until they rest on the visible surface. On each cut, OnImpact first wakes nearby
 * debris through Disturb and then calls Emit. Emit picks pieces from two fixed pools, builds a
 * jittered box mesh for each and passes it to Launch. Update or a direct Simulate call advances
 * every active piece in fixed substeps. Step applies gravity and drag, then bounces, settles or
 * removes the piece. Lift measures contact against the terrain, and a terrain reset clears all
 * debris through Clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// Throws pooled crust chunks and grains out of a carved crater and lets
    /// them fall, bounce and settle on the visible terrain surface.
    [DisallowMultipleComponent]
    public sealed class MM2TurquoiseDestruction : MonoBehaviour
    {
        public enum Kind { Chunk, Grain }
        public const int MaxChunks=24,MaxGrains=40,ChunksPerHit=8,MinChunksPerHit=3,GrainsPerHit=18;
        public const float MinThickness=0.24f,MaxThickness=0.5f,MinWidth=0.36f,MaxWidth=0.78f;
        public const float GrainLifetime=2.4f,MaxSimSeconds=6f,ContactGap=0.008f,MinRemoval=0.025f,ReferenceDepth=1.25f,Jitter=0.12f,SlabInset=0.12f;
        public const string ControlFlag="--mm2-turquoise-destruction-control";
        public static bool Applies(string arenaId)=>MM2TurquoiseComposition.Applies(arenaId);
        /// <summary>
        /// The flag is read from the process command line on each access, so passing it turns off
        /// attachment for every arena.
        /// </summary>
        public static bool ControlOriginal=>Array.IndexOf(Environment.GetCommandLineArgs(),ControlFlag)>=0;
        public static bool AttachFor(string arenaId)=>Applies(arenaId)&&!ControlOriginal;
        // Cube topology: vertex = (x>0)|((y>0)<<1)|((z>0)<<2).
        public static readonly int[][] Faces={
            new[]{0,2,6,4}, // -x
            new[]{1,3,7,5}, // +x
            new[]{0,1,5,4}, // -y underside
            new[]{2,3,7,6}, // +y top
            new[]{0,1,3,2}, // -z
            new[]{4,5,7,6}  // +z
        };
        public const int TopFace=3;
        /// <summary>
        /// Holds one pooled debris object. The corners stay in local space so Lift can test them
        /// against the terrain after the piece rotates, and serial orders pieces by launch for
        /// recycling.
        /// </summary>
        private sealed class Piece {
            public GameObject root; public Mesh mesh; public readonly Vector3[] corners=new Vector3[8];
            public Vector3 velocity,spin,start,half; public float age,life,thickness; public bool active,settled; public Kind kind; public int serial;
        }
        private Piece[] chunks,grains; private MM2Terrain terrain; private int serial;
        /// <summary>
        /// The debris object is parented to the terrain's parent rather than to the terrain itself.
        /// </summary>
        public static MM2TurquoiseDestruction Attach(MM2Terrain terrain){
            var go=new GameObject("Turquoise terrain debris"); go.transform.SetParent(terrain.transform.parent,false);
            var d=go.AddComponent<MM2TurquoiseDestruction>(); d.Initialize(terrain); return d;
        }
        public MM2Terrain Terrain=>terrain; public int Impacts {get;private set;} public int TotalEmitted {get;private set;}
        public int Recycled {get;private set;} public int Resets {get;private set;} public MM2CarveResult LastCut {get;private set;}
        public int LastChunks {get;private set;} public int LastGrains {get;private set;} public int PoolObjects=>(chunks==null?0:chunks.Length)+(grains==null?0:grains.Length);
        public int Count=>Active(chunks)+Active(grains); public int ActiveChunks=>Active(chunks);
        public int Settled {get{int n=0;foreach(var set in Sets())foreach(var p in set)if(p.active&&p.settled)n++;return n;}}
        /// <summary>
        /// This is also true when nothing is active, because both counts are then zero.
        /// </summary>
        public bool AllSettled=>Settled==Count;
        public MM2Duel PresentationOwner {get;set;}
        /// <summary>
        /// Active grains keep the presentation running even once everything is settled, until their
        /// lifetime ends.
        /// </summary>
        public bool PresentationActive=>!AllSettled||Active(grains)>0;
        public float MaxTravel {get{float m=0;if(chunks!=null)foreach(var p in chunks)if(p.active)m=Mathf.Max(m,Vector3.Distance(p.start,p.root.transform.position));return m;}}
        /// <summary>
        /// Returns positive infinity when no chunk is active.
        /// </summary>
        public float MinActiveChunkThickness {get{float m=float.PositiveInfinity;if(chunks!=null)foreach(var p in chunks)if(p.active)m=Mathf.Min(m,p.thickness);return m;}}
        public float MaxSettledContactError {get{float m=0;foreach(var set in Sets())foreach(var p in set)if(p.active&&p.settled){float lift=Lift(p);if(Finite(lift))m=Mathf.Max(m,Mathf.Abs(lift));}return m;}}
        private System.Collections.Generic.IEnumerable<Piece[]> Sets(){if(chunks!=null)yield return chunks;if(grains!=null)yield return grains;}
        private static int Active(Piece[] set){int n=0;if(set!=null)foreach(var p in set)if(p.active)n++;return n;}
        public static bool Finite(float v)=>!float.IsNaN(v)&&!float.IsInfinity(v);
        public void Initialize(MM2Terrain value){
            // A component can be bound only once, and that binding subscribes Clear to the
            // terrain's reset event.
            if (terrain!=null) throw new InvalidOperationException("Destruction already bound");
            terrain=value??throw new ArgumentNullException(nameof(value));
            // All pooled pieces share the terrain's first two materials. Submesh 0 uses the crust
            // material and submesh 1 uses the other.
            var m=terrain.Materials;var shared=new[]{m[0],m[1]};
            chunks=Pool(MaxChunks,"Turquoise crust chunk",shared); grains=Pool(MaxGrains,"Turquoise granular fragment",shared);
            terrain.TerrainReset+=Clear;
        }
        /// <summary>
        /// Creates every debris object up front and leaves it inactive, so later impacts only reuse
        /// and rebuild meshes.
        /// </summary>
        private Piece[] Pool(int size,string label,Material[] mats){
            var pool=new Piece[size];
            for(int i=0;i<size;i++){
                var go=new GameObject(label); go.transform.SetParent(transform,false);
                var mesh=new Mesh{name=label}; mesh.MarkDynamic();
                go.AddComponent<MeshFilter>().sharedMesh=mesh; var mr=go.AddComponent<MeshRenderer>();
                mr.sharedMaterials=mats; mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On; mr.receiveShadows=true;
                go.SetActive(false); pool[i]=new Piece{root=go,mesh=mesh};
            } return pool;
        }
        /// <summary>
        /// Returns the fractional part of a scaled sine, a value in [0,1) that depends only on the
        /// two inputs, so the same seed gives the same debris.
        /// </summary>
        public static float Hash(int a,int b){float s=Mathf.Sin(a*12.9898f+b*78.233f)*43758.5453f;return s-Mathf.Floor(s);} 
        /// <summary>
        /// Each corner is scaled by a per-axis factor in [0.88,1.12]. The taper narrows only the
        /// top corners in x and z.
        /// </summary>
        public static Vector3[] Corners(Vector3 half,int seed,float taper){
            var c=new Vector3[8];
            for(int i=0;i<8;i++){
                float sx=((i&1)==0)?-1:1,sy=((i&2)==0)?-1:1,sz=((i&4)==0)?-1:1;
                float endTaper=sy>0f?(1f-taper):1f;
                float rx=1f+Jitter*(2f*Hash(seed,i*3)-1f),ry=1f+Jitter*(2f*Hash(seed,i*3+1)-1f),rz=1f+Jitter*(2f*Hash(seed,i*3+2)-1f);
                c[i]=new Vector3(sx*half.x*rx*endTaper,sy*half.y*ry,sz*half.z*rz*endTaper);
            } return c;
        }
        /// <summary>
        /// Top corners are at least 0.88 of the half height up and bottom corners at least 0.88
        /// down, so the thinnest span is 1.76 times the half height. For example, a thickness of
        /// 0.24 gives a half height of about 0.136, so even the worst jitter keeps the piece 0.24
        /// thick.
        /// </summary>
        public static float HalfHeightFor(float thickness)=>thickness/1.76f;
        /// <summary>
        /// Returns the lowest top corner minus the highest bottom corner, which is the thinnest
        /// vertical thickness of the jittered box.
        /// </summary>
        public static float VerticalSpan(Vector3[] c){float lo=float.PositiveInfinity,hi=float.NegativeInfinity;for(int i=0;i<8;i++)if((i&2)!=0)lo=Mathf.Min(lo,c[i].y);else hi=Mathf.Max(hi,c[i].y);return lo-hi;}
        public static void Shell(Vector3[] c,out Vector3[] vertices,out int[] top,out int[] sides){
            vertices=new Vector3[24];top=new int[6];sides=new int[30];int n=0;
            for(int f=0;f<6;f++){
                // Each face gets its own four vertices, so RecalculateNormals gives flat, faceted
                // normals.
                var q=Faces[f]; Vector3 ctr=Vector3.zero; for(int i=0;i<4;i++){vertices[f*4+i]=c[q[i]];ctr+=c[q[i]];} ctr*=.25f;
                // If the face normal points toward the box centre at the origin, the winding is
                // reversed so every face points outward.
                bool ccw=Vector3.Dot(Vector3.Cross(c[q[1]]-c[q[0]],c[q[2]]-c[q[0]]),ctr)<0;
                int b=f*4;
                var tri=ccw?new[]{b,b+2,b+1,b,b+3,b+2}:new[]{b,b+1,b+2,b,b+2,b+3};
                if(f==TopFace)tri.CopyTo(top,0);else {tri.CopyTo(sides,n);n+=6;}
            }
        }
        /// <summary>
        /// When crustTop is false, all 36 indices go to submesh 1 and submesh 0 is left empty, so
        /// the piece shows no crust material.
        /// </summary>
        private static void Build(Piece p,Vector3 half,int seed,float taper,bool crustTop){
            p.half=half; var c=Corners(half,seed,taper);c.CopyTo(p.corners,0);p.thickness=VerticalSpan(c);
            Vector3[] v;int[]top,sides;Shell(c,out v,out top,out sides);
            var uv=new Vector2[24];for(int i=0;i<24;i++)uv[i]=new Vector2(v[i].x+v[i].y*.5f,v[i].z+v[i].y*.5f)*.6f;
            p.mesh.Clear();p.mesh.vertices=v;p.mesh.uv=uv;p.mesh.subMeshCount=2;
            if(crustTop){p.mesh.SetTriangles(top,0);p.mesh.SetTriangles(sides,1);}else{p.mesh.SetTriangles(new int[0],0);int[] all=new int[36];top.CopyTo(all,0);sides.CopyTo(all,6);p.mesh.SetTriangles(all,1);}p.mesh.RecalculateNormals();p.mesh.RecalculateBounds();
        }
        /// <summary>
        /// Prefers a free piece. Otherwise it takes the oldest settled piece, then the oldest piece
        /// overall, and counts that as a recycle.
        /// </summary>
        private Piece Acquire(Piece[] set){
            Piece settledOldest=null,overallOldest=null;
            foreach(var p in set){if(!p.active)return p;if(p.settled&&(settledOldest==null||p.serial<settledOldest.serial))settledOldest=p;if(overallOldest==null||p.serial<overallOldest.serial)overallOldest=p;}
            Recycled++;return settledOldest??overallOldest;
        }
        /// <summary>
        /// For example, a removed area of 4 gives round(5.6)=6 chunks, and the result is clamped to
        /// 3..8.
        /// </summary>
        public static int ChunkCountFor(float removedArea)=>Mathf.Clamp(Mathf.RoundToInt(2f+removedArea*.9f),MinChunksPerHit,ChunksPerHit);
        /// <summary>
        /// For example, a removed area of 4 gives round(15.6)=16 grains, and the result is clamped
        /// to 6..18.
        /// </summary>
        public static int GrainCountFor(float removedArea)=>Mathf.Clamp(Mathf.RoundToInt(6f+removedArea*2.4f),6,GrainsPerHit);
        public static float SlabZ(float z)=>Mathf.Clamp(z,-1.08f,.68f);
        public int OnImpact(MM2CarveResult cut,int seed){
            Impacts++; LastCut=cut;
            // Existing debris is disturbed before new pieces spawn, so the new pieces are not
            // affected by this impact.
            Disturb(cut.point,cut.radius);
            int emitted=Emit(cut,seed,out int chunkCount,out int grainCount);
            LastChunks=chunkCount; LastGrains=grainCount;
            return emitted;
        }
        private int Emit(MM2CarveResult cut,int seed,out int chunkCount,out int grainCount){
            chunkCount=grainCount=0;
            // A shallow or zero-radius cut emits nothing and reports zero counts.
            if(terrain==null||cut.maxRemoval<MinRemoval||cut.radius<=0f)return 0;
            // Geometry scales with hole area, depth/removal and impact size.
            chunkCount=ChunkCountFor(cut.removedArea);
            grainCount=GrainCountFor(cut.removedArea);
            float depth=Mathf.Clamp01(cut.maxRemoval/ReferenceDepth),size=cut.radius;
            for(int i=0;i<chunkCount;i++){
                int h=seed*131+i;float azimuth=Hash(h,1),radialS=Hash(h,2),thickS=Hash(h,3),widthS=Hash(h,4);
                // Chunks are spread evenly around the impact, offset by the seed and shifted by up
                // to ±0.35 rad. The z component is squashed by 0.45 to stay within the narrow
                // slab.
                float angle=seed*2.39996f+i*(Mathf.PI*2f/chunkCount)+(azimuth-.5f)*.7f;
                float r=size*(.12f+.42f*radialS);
                var dir=new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle)*.45f);
                // At depth 0 every chunk is MinThickness. At full depth the thickness ranges
                // between Min and Max.
                float thick=Mathf.Lerp(MinThickness,Mathf.Lerp(MinThickness,MaxThickness,depth),thickS);
                float width=Mathf.Lerp(MinWidth,Mathf.Lerp(MinWidth,MaxWidth,depth),widthS);
                var half=new Vector3(width*.5f,HalfHeightFor(thick),width*Mathf.Lerp(.36f,.55f,azimuth));
                var p=Acquire(chunks);
                Build(p,half,h,.1f+.15f*radialS,true);
                Launch(p,Kind.Chunk,cut.point+dir*r,
                    dir*(1.1f+2.1f*azimuth)*(1f-.35f*radialS)+Vector3.up*(3f+2.2f*widthS),
                    new Vector3(radialS-.5f,thickS-.5f,widthS-.5f).normalized*(90f+170f*azimuth),
                    float.PositiveInfinity);
            }
            for(int i=0;i<grainCount;i++){
                int h=seed*197+i+50;float a=Hash(h,1),r=Hash(h,2),s=Hash(h,3);
                float angle=seed*1.7f+i*2.39996f;
                var dir=new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle)*.45f);
                float rr=size*(.05f+.3f*r); float sz=Mathf.Lerp(.05f,.11f,s);
                var p=Acquire(grains);
                Build(p,new Vector3(sz,sz*.8f,sz*.9f),h,.05f,a>.7f);
                Launch(p,Kind.Grain,cut.point+dir*rr,dir*(1.6f+2.8f*a)+Vector3.up*(2.6f+3f*s),
                    new Vector3(s-.5f,a-.5f,r-.5f).normalized*(200f+300f*r),GrainLifetime*(.8f+.4f*a));
            }
            TotalEmitted+=chunkCount+grainCount;return chunkCount+grainCount;
        }
        private void Launch(Piece p,Kind kind,Vector3 at,Vector3 velocity,Vector3 spin,float life){
            // The spawn point is clamped into the terrain's width and slab depth, so the surface
            // query stays in range.
            at.x=Mathf.Clamp(at.x,0f,MM2Terrain.Width);at.z=SlabZ(at.z);
            float ground=terrain.VisibleSurfaceY(at.x,at.z);
            if(!Finite(ground)) ground=terrain.HeightAt(at.x);
            // Hashing serial+1 gives the yaw for the serial this piece is about to take.
            Transform t=p.root.transform;t.rotation=Quaternion.Euler(0f,Hash(serial+1,7)*360f,0f);
            // Lifting by 1.12 times the half height covers the largest jitter, so the piece starts
            // above the ground, plus 0.04 of clearance.
            t.position=new Vector3(at.x,ground+p.half.y*1.12f+.04f,at.z);
            p.kind=kind;p.velocity=velocity;p.spin=spin;p.start=t.position;p.age=0;p.life=life;p.settled=false;p.active=true;p.serial=++serial;
            p.root.SetActive(true);
        }
        /// <summary>
        /// Distance is measured only along x. Pieces within the radius get a new velocity away from
        /// the point. Those up to 1.5 further out are only unsettled so they fall again. For
        /// example, at radius 2 and distance 0.5, closeness is 0.75, giving a velocity of (±1.05,
        /// 2.4, 0).
        /// </summary>
        public int Disturb(Vector3 point,float radius){
            int n=0;
            foreach(var set in Sets())foreach(var p in set){
                if(!p.active)continue;Vector3 at=p.root.transform.position;float d=Mathf.Abs(at.x-point.x);
                if(d>radius+1.5f)continue;
                if(d<radius){float closeness=1f-d/radius;float sign=at.x>=point.x?1f:-1f;
                    p.velocity=new Vector3(sign*1.4f*closeness,.6f+2.4f*closeness,0);
                    p.spin=new Vector3(60f,110f,40f)*closeness;
                    // Capping the age delays the settle test and extends a grain's remaining life.
                    if(p.age>.5f)p.age=.5f;
                }
                p.settled=false;n++;
            }return n;
        }
        /// <summary>
        /// Returns how far the piece must rise so that every corner clears the surface by
        /// ContactGap. A negative value means it is already clear. It returns negative infinity if
        /// no corner has a finite surface height.
        /// </summary>
        private float Lift(Piece p){
            Transform t=p.root.transform;float worst=float.NegativeInfinity;
            foreach(var local in p.corners){
                var world=t.TransformPoint(local);float y=terrain.VisibleSurfaceY(world.x,world.z);
                if(Finite(y))worst=Mathf.Max(worst,y+ContactGap-world.y);
            }return worst;
        }
        /// <summary>
        /// Frame time is capped at 0.1 s, so a stall adds at most 12 substeps.
        /// </summary>
        private void Update(){if(PresentationOwner==null||!PresentationOwner.OfflinePresentationPaused)Simulate(Mathf.Min(Time.deltaTime,.1f));}
        public void Simulate(float seconds){
            if(chunks==null)return;
            const float fixedStep=1f/120f;
            // The last substep takes whatever is left, so 0.02 s runs one 1/120 step and then a
            // 0.01167 s step.
            while(seconds>0f){float dt=Mathf.Min(seconds,fixedStep);seconds-=dt;foreach(var p in chunks)Step(p,dt);foreach(var p in grains)Step(p,dt);}
        }
        private void Step(Piece p,float dt){
            if(!p.active)return;p.age+=dt;if(p.age>p.life){Deactivate(p);return;}if(p.settled)return;
            Transform t=p.root.transform;
            // After MaxSimSeconds, a still-moving piece is snapped onto the surface and settled,
            // or removed if the contact cannot be measured.
            if(p.age>MaxSimSeconds){float late=Lift(p);if(!Finite(late)){Deactivate(p);return;}t.position+=Vector3.up*late;Settle(p);return;}
            // Drag removes 8% of the velocity per second.
            p.velocity+=Vector3.down*9.81f*dt;p.velocity*=1f-.08f*dt;
            t.Rotate(p.spin*dt,Space.World);t.position+=p.velocity*dt;
            if(t.position.y<-7f){Deactivate(p);return;}
            float below=Lift(p);
            // Contact is resolved only while moving downward, so a piece rising through a slope is
            // not pinned.
            if(Finite(below)&&below>0f&&p.velocity.y<0f){
                t.position+=Vector3.up*below;
                if(p.age>.5f&&p.velocity.magnitude<1.3f){Settle(p);return;}
                // The vertical velocity bounces back at 0.2 for chunks and 0.3 for grains, and
                // horizontal speed is halved.
                p.velocity=new Vector3(p.velocity.x*.5f,-p.velocity.y*(p.kind==Kind.Chunk?.2f:.3f),p.velocity.z*.5f);
                p.spin*=.45f;
            }
        }
        /// <summary>
        /// A settled grain fades out at most 0.6 s later.
        /// </summary>
        private void Settle(Piece p){p.settled=true;p.velocity=p.spin=Vector3.zero;if(p.kind==Kind.Grain)p.life=Mathf.Min(p.life,p.age+.6f);}
        private void Deactivate(Piece p){p.active=false;p.settled=false;p.velocity=p.spin=Vector3.zero;if(p.root)p.root.SetActive(false);}
        /// <summary>
        /// Bound to the terrain reset event by Initialize. It hides every piece but keeps the pool.
        /// </summary>
        public void Clear(){foreach(var set in Sets())foreach(var p in set)Deactivate(p);Resets++;}
        /// <summary>
        /// Unsubscribes from the reset event and destroys each pooled mesh and object.
        /// </summary>
        private void OnDestroy(){if(terrain!=null)terrain.TerrainReset-=Clear;foreach(var set in Sets())foreach(var p in set){if(p.mesh)Destroy(p.mesh);if(p.root)Destroy(p.root);}chunks=grains=null;}
    }
}
