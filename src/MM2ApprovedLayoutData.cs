/*
 * Loads and checks the registration data that ties each approved layout image to the 192 by 104
 * cell terrain grid, then runs a self-check suite over it. Load builds a Resources path from the
 * kind's key, parses the JSON with JsonUtility, and rejects any registration whose grid, scale or
 * four spawn anchors differ from fixed values. Registration converts between image pixels,
 * normalised UVs and world coordinates, and tests points against backwall polygons in pixel space.
 * RunAll loads each of the three layouts and builds terrain, bodies and a renderer from it. It
 * then checks a hand-built collapse fixture and catalog availability, returns how many checks
 * passed, and throws on the first failure.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    public static class MM2ApprovedLayoutData
    {
        public const string Resource = "ApprovedLayouts/";
        /// <summary>
        /// Only these three kinds have registration assets, and Key throws for any other kind, so
        /// Applies tells whether Key and Load can be used.
        /// </summary>
        public static bool Applies(MM2TerrainKind kind)
        { return kind==MM2TerrainKind.Barricades || kind==MM2TerrainKind.TwoLevels || kind==MM2TerrainKind.ShelteredOutposts; }
        public static string Key(MM2TerrainKind kind)
        {
            switch(kind)
            {
                case MM2TerrainKind.Barricades: return "barricade";
                case MM2TerrainKind.TwoLevels: return "two-level";
                case MM2TerrainKind.ShelteredOutposts: return "sheltered";
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }
        /// <summary>
        /// pixelX/pixelY place a spawn in the image and x/y place it in the world; RunAll requires
        /// the two to agree through PixelToWorld.
        /// </summary>
        [Serializable] public sealed class Anchor { public int unit,side,slot; public float pixelX,pixelY,x,y; }
        [Serializable] public sealed class Polygon { public Vector2 [] points; }
        [Serializable] public sealed class Registration
        {
            public string key, foregroundSha256, backgroundSha256, targetSha256;
            public int width,height,columns,rows; public float imageLeft,imageSpan,viewHeight,upY,upZ,cell,bottom,maxWalkQuantisation;
            public int [] cells; public Anchor [] spawns; public Polygon [] backwalls; public Vector2 [] targets;
            /// <summary>
            /// Pixel y grows downward. World x scales linearly across imageSpan from imageLeft, and
            /// world y is centred on 7, with viewHeight/upY world units per full image height, so
            /// the image's vertical middle maps to y=7.
            /// </summary>
            public Vector2 PixelToWorld(Vector2 p)
            { return new Vector2(imageLeft+p.x/width*imageSpan,7f+(.5f-p.y/height)*viewHeight/upY); }
            /// <summary>
            /// Inverse of PixelToWorld in normalised form: v = .5+(y-7)*upY/viewHeight works out to
            /// 1-p.y/height, so v grows upward while pixel y grows downward.
            /// </summary>
            public Vector2 UV(float x,float sourceY)
            { return new Vector2((x-imageLeft)/imageSpan,.5f+(sourceY-7f)*upY/viewHeight); }
            /// <summary>
            /// Shifts a lane height by depth z using the upZ/upY ratio; x and z pass through
            /// unchanged.
            /// </summary>
            public Vector3 Project(float x,float laneY,float z)
            { return new Vector3(x,laneY-z*upZ/upY,z); }
            public bool Backwall(float x,float y)
            {
                // Goes world to UV to pixel and undoes the vertical flip, because backwall
                // polygons are stored in image pixel coordinates.
                Vector2 uv=UV(x,y),p=new Vector2(uv.x*width,(1f-uv.y)*height);
                foreach(Polygon poly in backwalls) if(Inside(p,poly.points)) return true;
                return false;
            }
            /// <summary>
            /// Even-odd ray cast: each edge that straddles p's horizontal line and crosses it right
            /// of p toggles the result. Edges with both ends on one side are skipped before the
            /// division, so horizontal edges never divide by zero, and an empty array returns
            /// false.
            /// </summary>
            public static bool Inside(Vector2 p,Vector2 [] polygon)
            {
                bool inside=false;
                for(int i=0,j=polygon.Length-1;i<polygon.Length;j=i++)
                {
                    Vector2 a=polygon[i],b=polygon[j];
                    if((a.y>p.y)!=(b.y>p.y) && p.x<(b.x-a.x)*(p.y-a.y)/(b.y-a.y)+a.x) inside=!inside;
                }
                return inside;
            }
        }
        public static Registration Load(MM2TerrainKind kind)
        {
            // For Barricades this resolves to ApprovedLayouts/barricade/registration.
            string key=Key(kind); var asset=Resources.Load<TextAsset>(Resource+key+"/registration");
            if(!asset) throw new InvalidOperationException("Missing approved layout registration: "+key);
            var r=JsonUtility.FromJson<Registration>(asset.text);
            // 192 columns by 104 rows of .25 cells starting at -8 give a 48 by 26 world area from
            // y=-8 to 18. imageSpan and upY are compared with a tolerance because they are floats
            // parsed from text.
            if(r==null || r.key!=key || r.columns!=192 || r.rows!=104 ||
                r.cell!=.25f || r.bottom!=-8f ||
                r.cells==null || r.backwalls==null || r.targets==null || r.spawns==null || r.spawns.Length!=4 ||
                Mathf.Abs(r.imageSpan-52.58f)>.0001f ||
                Mathf.Abs(r.upY-46f/Mathf.Sqrt(2216f))>1e-5f)
                throw new InvalidOperationException("Invalid approved layout registration: "+key);
            // Cell indices must fall in 0..19967, since 192*104 = 19968.
            foreach(int cell in r.cells) if(cell<0 || cell>=r.columns*r.rows) throw new InvalidOperationException("Invalid cell: "+cell);
            for(int i=0;i<4;i++)
            {
                Anchor s=r.spawns[i];
                // Unit i belongs to side i/2 and slot i%2, so units 0 and 1 are side 0 and units 2
                // and 3 are side 1. Finite on the sum rejects NaN or infinite coordinates, and x
                // must lie within 1..47 of the 48-wide grid.
                if(s.unit!=i || s.side!=i/2 || s.slot!=i%2 || !MM2Ballistics.Finite(s.x+s.y) || s.x<1f || s.x>47f)
                    throw new InvalidOperationException("Invalid explicit spawn: "+i);
            }
            return r;
        }
    }

    public static class MM2ApprovedLayoutsChecks
    {
        /// <summary>
        /// Every check goes through here, so the first failure aborts RunAll with an exception and
        /// no count is returned.
        /// </summary>
        static void Require(bool ok,string why) { if(!ok) throw new InvalidOperationException("Approved layouts geometry: "+why); }
        /// <summary>
        /// The count is 30 for Barricades and 32 for each other layout (1 + 4*5 + 2 + 1 + 2 + 6,
        /// where the 2 applies only to the other layouts), so 94 over all three. Added to that are
        /// 4 for the collapse fixture, one per public world id, and one for the release proof.
        /// </summary>
        public static int RunAll()
        {
            int n=0;
            foreach(MM2TerrainKind kind in new []{MM2TerrainKind.Barricades,MM2TerrainKind.TwoLevels,MM2TerrainKind.ShelteredOutposts})
            {
                MM2ApprovedLayoutData.Registration r=MM2ApprovedLayoutData.Load(kind);
                // CellCount is kept for comparison after the later reload; DetachUnsupported must
                // leave nothing falling, so every registered cell must be supported as authored.
                MM2LayeredTerrain terrain=new MM2LayeredTerrain(); terrain.LoadRegisteredCells(r.columns,r.rows,r.cells); int count=terrain.CellCount; terrain.DetachUnsupported();
                Require(terrain.FallingCount==0,r.key+" unsupported intact construction"); n++;
                var bodies=new MM2LayeredBody[4];
                for(int i=0;i<4;i++)
                {
                    var s=r.spawns[i]; Require(s.side==i/2 && s.slot==i%2,"team mapping");
                    // The spawn's y must be one of the floor heights Floors reports at its x.
                    Require(terrain.Floors(s.x,.9f,2.2f).Contains(s.y),r.key+" explicit footprint "+i);
                    // Round-trips the anchor: pixel to world must land on the stored x/y, and
                    // world to UV must equal the pixel's own normalised position with y flipped.
                    Vector2 back=r.PixelToWorld(new Vector2(s.pixelX,s.pixelY)); Vector2 drift=r.UV(back.x,back.y)-new Vector2(s.pixelX/r.width,1f-s.pixelY/r.height);
                    // The .126 vertical tolerance is just over half of a .25 cell.
                    Require(Mathf.Abs(back.x-s.x)<.001f && Mathf.Abs(back.y-s.y)<=.126f,"image registration");
                    Require(drift.magnitude<1e-5f,"UV roundtrip");
                    // A .12-radius sweep from .6 above to .5 below the spawn must report contact
                    // at y+.12, one radius above the floor, with an upward normal.
                    MM2LayeredTerrain.Hit hit; Require(terrain.Sweep(s.x,s.y+.6f,s.x,s.y-.5f,.12f,out hit) && Mathf.Abs(hit.Y-s.y-.12f)<.001f && hit.NormalY>.99f,"floor ray/normal "+i);
                    // FloorId is the cell row counted up from the -8 bottom: y=0 gives (0+8)/.25 =
                    // 32.
                    bodies[i]=new MM2LayeredBody(new MM2LayeredSpawn{UnitId=i,X=s.x,Y=s.y,FloorId=(int)((s.y+8f)/.25f)});
                    // One small move and one 1/120 s step must leave the body grounded and within
                    // .3 of its start height.
                    float y=bodies[i].Y; bodies[i].Move(terrain,.05f); bodies[i].Step(terrain,1f/120f);
                    Require(bodies[i].Grounded && Mathf.Abs(bodies[i].Y-y)<.3f,"supported walking"); n+=5;
                }
                if(kind!=MM2TerrainKind.Barricades)
                {
                    // Layered kinds need at least two floors in spawn 0's column. A support search
                    // at that x, started .3 above spawn 1's height, must find support more than 3
                    // below spawn 0.
                    var lower=r.spawns[0]; Require(terrain.Floors(lower.x,.9f,2.2f).Count>=2,"same x upper/lower floor occupancy");
                    MM2LayeredTerrain.Support snap; Require(terrain.SupportBelow(lower.x,r.spawns[1].y+.3f,.9f,2.2f,out snap) && snap.Y<lower.y-3f,"lower does not snap overhead"); n+=2;
                }
                // The imported foreground must keep the registration's pixel size, or the
                // pixel-based anchors and polygons would no longer line up.
                var fg=Resources.Load<Texture2D>("ApprovedLayouts/"+r.key+"/foreground"); Require(fg && fg.width==r.width && fg.height==r.height,"exact texture import"); n++;
                // Carves at spawn 0, one projectile radius above its floor with an upward normal;
                // RemovedCells must equal exactly the cells lost.
                var s0=r.spawns[0]; int before=terrain.CellCount; terrain.Carve(new MM2LayeredTerrain.Hit{X=s0.x,Y=s0.y+MM2Ballistics.ProjectileRadius,NormalY=1f});
                Require(terrain.CellCount<before && terrain.RemovedCells==before-terrain.CellCount,"localized shallow carve");
                // Every remaining render cell must still point at a source index inside the
                // 19968-cell grid.
                foreach(MM2LayeredTerrain.RenderCell rc in terrain.RenderCells()) Require(rc.Source>=0 && rc.Source<19968 && MM2Ballistics.Finite(rc.Y),"source ownership survives carving");
                // Reloading the same cells must restore the original count and clear the falling,
                // removed and settled counters.
                terrain.LoadRegisteredCells(r.columns,r.rows,r.cells); Require(terrain.CellCount==count && terrain.FallingCount==0 && terrain.RemovedCells==0 && terrain.SettledChunks==0,"rematch reset"); n+=2;
                MM2ArenaCatalog.Bundle bundle; string error; Require(MM2ArenaCatalog.TryLoad("lunar-turquoise",out bundle,out error),"Turquoise material bundle: "+error);
                // Created inactive, so components added here get no Awake or OnEnable before
                // Initialize runs.
                GameObject go=new GameObject("Geometry unit renderer check / "+r.key); go.SetActive(false);
                try
                {
                    var arena=go.AddComponent<MM2ApprovedLayoutArena>(); arena.Initialize(kind,bundle,null); Require(arena.Spawns(2).Length==4,"renderer explicit anchors");
                    // Two submeshes are expected, and material slot 1 must carry the bundle's soil
                    // texture as _BaseMap.
                    Mesh mesh=go.GetComponent<MeshFilter>().sharedMesh; int vertices=mesh.vertexCount; Require(vertices>0 && mesh.subMeshCount==2,"registered depth mesh");
                    foreach(Vector3 v in mesh.vertices) Require(MM2Ballistics.Finite(v.x+v.y+v.z),"finite mesh vertices");
                    foreach(Vector3 v in mesh.normals) Require(MM2Ballistics.Finite(v.x+v.y+v.z) && v.sqrMagnitude>.9f,"stable nondegenerate normals");
                    foreach(Vector2 v in mesh.uv) Require(MM2Ballistics.Finite(v.x+v.y),"finite UVs");
                    Require(go.GetComponent<MeshRenderer>().sharedMaterials[1].GetTexture("_BaseMap")==bundle.soil,"explicit rich interior texture");
                    // The cut must register removed cells. ResetTerrain must then restore the
                    // vertex count read before the cut, which is checked through the Mesh
                    // reference taken earlier.
                    arena.Model.Carve(new MM2LayeredTerrain.Hit{X=s0.x,Y=s0.y+MM2Ballistics.ProjectileRadius,NormalY=1f}); arena.SyncMesh();
                    Require(arena.Model.RemovedCells>0,"renderer cut revision");
                    arena.ResetTerrain(); Require(mesh.vertexCount==vertices && arena.Model.RemovedCells==0,"reset rebuilds original mesh"); n+=6;
                }
                finally { if(Application.isPlaying) UnityEngine.Object.Destroy(go); else UnityEngine.Object.DestroyImmediate(go); }
            }
            // Backing support and carried unit must share one settlement frame.
            var frame=new MM2LayeredTerrain();
            // Three filled blocks form the fixture, with the unit starting at x=12, y=5. The carve
            // beside x=9 must leave some cells falling.
            frame.Fill(0,-8,48,0);
            frame.Fill(9,0,10,4);
            frame.Fill(6,4,14,5);
            var unit=new MM2LayeredBody(new MM2LayeredSpawn{UnitId=0,X=12,Y=5}); int cellsBefore=frame.CellCount;
            frame.Carve(new MM2LayeredTerrain.Hit{X=8.805882f,Y=2,NormalX=-1});
            Require(frame.FallingCount>0,"unit fixture support must detach");
            float oldY=unit.Y; bool traversed=false;
            // Source indices present before the collapse; afterwards every render cell must use
            // one of them.
            var seenSources=new System.Collections.Generic.HashSet<int>();
            foreach(var rc in frame.RenderCells()) seenSources.Add(rc.Source);
            // No single delta is allowed to teleport through chunk+body and then accept it.
            for(int i=0;i<600;i++)
            {
                // 600 steps of 1/120 s simulate 5 seconds. The terrain steps before the body each
                // tick, and the body may not rise by more than .001 or drop .3 or more in one
                // tick.
                frame.Step(1f/120f); unit.Step(frame,1f/120f);
                Require(unit.Y<=oldY+1e-3f && oldY-unit.Y<.3f,"continuous grounded drop; no teleport");
                traversed |= unit.Y<4f; oldY=unit.Y;
            }
            float releaseY, overlap;
            // The unit must have passed below 4 and ended grounded with foot contacts, and the
            // terrain must have settled with nothing still falling.
            Require(traversed && unit.Grounded && unit.Y<4f && frame.SettledChunks>0 && frame.FallingCount==0 && frame.FootContacts(unit.X,unit.Y,MM2LayeredBody.HalfWidth,out releaseY,out overlap),"actual support collapse/landing");
            // Settling loses no cells: the remaining cells plus the removed ones equal the count
            // before the carve.
            Require(frame.CellCount+frame.RemovedCells==cellsBefore,"collapse conserves surviving cells");
            foreach(var rc in frame.RenderCells()) Require(seenSources.Contains(rc.Source),"settled rubble original UV ownership"); n+=4;
            foreach(string id in MM2ArenaCatalog.PublicIds)
            {
                // Every public world keeps Standard. For ids other than lunar-turquoise, TwoLevels
                // support must match whether that id's approved cell is installed.
                Require(MM2TerrainSelection.Supported(id,MM2TerrainKind.Standard),"Standard public world retained");
                if(id!="lunar-turquoise")
                    Require(MM2TerrainSelection.Supported(id,MM2TerrainKind.TwoLevels)==MM2ArenaCatalog.SuiteCellInstalled(MM2TerrainSelection.CellId(id,MM2TerrainKind.TwoLevels)),"two-level availability must match an installed approved cell");
                n++;
            }
            // TryOutput, given the output flag and false as its second argument, must return
            // false.
            Require(!MM2ApprovedLayoutsProof.TryOutput(new []{"--mm2-approved-layouts-out","/unused"},false,out _,out _),"Release proof is inert"); n++;
            return n;
        }
    }
}
