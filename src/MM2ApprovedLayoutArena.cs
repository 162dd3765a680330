/*
 * Builds and maintains the visible solid for a registered terrain layout. Initialize loads the
 * layout data and images, gives every padded grid tile to its nearest authored cell, creates the
 * background quad and loads the cells into MM2LayeredTerrain. Each LateUpdate rebuilds the mesh
 * only when the terrain's revision changes: vanished cells become short-lived falling fragments,
 * and displaced clusters are drawn as bare stone. It then steps those fragments and stretches the
 * background to the camera's view. ResetTerrain restores the authored cells and can be called
 * again at any point after Initialize.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Serialization.Json;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Moonmail2
{
    /// Runs after normal gameplay/simulation code and before the renderer.
    [DefaultExecutionOrder(210)]
    public sealed class MM2ApprovedLayoutArena : MonoBehaviour
    {
        public MM2LayeredTerrain Model { get; private set; }
        public MM2ApprovedLayoutData.Registration Data { get; private set; }
        public MM2TerrainKind Kind { get; private set; }
        /// <summary>
        /// front draws submesh 0 with the layout image; stone draws submesh 1, which holds the rock
        /// faces, the caps and the fragments.
        /// </summary>
        private Mesh mesh, backgroundMesh; private Material front, stone, background;
        /// <summary>
        /// revision is the terrain revision last meshed, with −1 forcing a rebuild; removed is the
        /// RemovedCells count seen at that rebuild.
        /// </summary>
        private int revision = -1, removed;
        private Camera backgroundCamera;
        /// <summary>
        /// Reused by FitBackground so that refitting allocates nothing.
        /// </summary>
        private readonly Vector3[] backgroundVertices = new Vector3[4];
        private readonly Vector2[] backgroundUV = new Vector2[4];
        /// <summary>
        /// The last fitted left, bottom, right and top, compared against to skip tiny changes.
        /// </summary>
        private Vector4 lastBackgroundRect;
        private readonly List<Fragment> fragments = new List<Fragment>();
        private Mesh fragmentMesh;
        private sealed class Fragment { public Transform Root; public Vector2 Position, Velocity; public float Age; public bool Settled; }
        /// <summary>
        /// One visible 0.25-unit image tile: its lower-left position, the authored cell that owns
        /// it, and whether it lies on the back wall.
        /// </summary>
        private struct Tile { public float X, Y; public int Owner; public bool Recess; }
        private readonly List<Tile> tiles = new List<Tile>();
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        /// <summary>
        /// Index lists for submesh 0 (image) and submesh 1 (stone).
        /// </summary>
        private readonly List<int>[] triangles = { new List<int>(), new List<int>() };
        /// <summary>
        /// Authored cell indices in the 192-column layout grid; fractured and live are keyed the
        /// same way.
        /// </summary>
        private readonly HashSet<int> originalCells = new HashSet<int>();
        private readonly HashSet<int> fractured = new HashSet<int>();
        /// <summary>
        /// Current terrain cells keyed by authored index, rebuilt on each sync and kept so the next
        /// sync can diff against them.
        /// </summary>
        private readonly Dictionary<int, MM2LayeredTerrain.RenderCell> live =
            new Dictionary<int, MM2LayeredTerrain.RenderCell>();

        public void Initialize(MM2TerrainKind kind, MM2ArenaCatalog.Bundle bundle,
            Camera camera = null)
        {
            // Data must be set first, because every later step reads its key, sizes and
            // projection.
            Kind = kind; Data = MM2ApprovedLayoutData.Load(kind);
            Model = new MM2LayeredTerrain();
            backgroundCamera = camera;
            Texture2D foreground = Resources.Load<Texture2D>(
                "ApprovedLayouts/" + Data.key + "/foreground");
            Texture2D backgroundImage = Resources.Load<Texture2D>(
                "ApprovedLayouts/" + Data.key + "/background");
            Shader shader = Shader.Find("Moonmail2/Approved Layout");
            // The foreground must match the registered pixel size exactly, because tile visibility
            // is read from its pixels.
            if (foreground == null || backgroundImage == null || shader == null ||
                foreground.width != Data.width || foreground.height != Data.height ||
                bundle.soil == null || bundle.crust == null)
                throw new InvalidOperationException("Approved layout exact images/materials unavailable: " + Data.key);
            front = new Material(shader) { name = Data.key + " / exact registered RGBA" };
            front.SetTexture("_MainTex", foreground);
            front.SetTexture("_DetailMap", MM2TurquoiseFinishAssets.Detail(
                "ApprovedLayouts/" + Data.key + "/foreground", foreground));
            stone = new Material(MM2TerrainMaterials.LitShader())
            { name = Data.key + " / fractured mineral interior" };
            stone.SetTexture("_BaseMap", bundle.soil);
            stone.SetTexture("_MainTex", bundle.soil);
            stone.SetColor("_BaseColor", new Color(1.05f, 1.05f, 1.05f));
            stone.SetFloat("_Smoothness", .08f);
            mesh = new Mesh { name = Data.key + " / registered live solid" };
            // Large registered reliefs can exceed 65k vertices after cap
            // reconstruction. Keep the visual solid lossless on targets such
            // as WebGL2 instead of silently clipping an authored level.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Flagged dynamic because SyncMesh rewrites it on every terrain change.
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = gameObject.AddComponent<MeshRenderer>();
            // The material order matches submesh indices 0 and 1.
            mr.sharedMaterials = new[] { front, stone }; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = true;
            BuildOwnership(foreground);
            CreateBackground(backgroundImage);
            ResetTerrain();
        }

        private void BuildOwnership(Texture2D texture)
        {
            // A padded grid of 212 by 108 tiles: the 192 authored columns with 10 extra on each
            // side, and the 104 authored rows with 4 more above.
            int[] owner = new int[212 * 108];
            for (int i = 0; i < owner.Length; i++) owner[i] = -1;
            Queue<int> queue = new Queue<int>(); originalCells.Clear();
            foreach (int cell in Data.cells) originalCells.Add(cell);
            // Every authored live cell belongs to the foreground.
            foreach (int id in Data.cells)
            {
                int gx = id % 192 + 10;
                // gridIndex holds a full grid index, row * 212 + padded column; cell 385 (row 2, column
                // 1) maps to 2 * 212 + 11 = 435.
                int gridIndex = id / 192 * 212 + gx;
                // These are the seeds of a breadth-first flood.
                owner[gridIndex] = id; queue.Enqueue(gridIndex);
            }
            // Spread each authored cell's ownership over the surrounding grid.
            while (queue.Count > 0)
            {
                // Each unowned neighbour takes the owner of whichever tile reached it first. Every
                // grid tile therefore ends up with an authored cell the fewest 4-neighbour steps
                // away, and ties go to the earlier queue entry. With no authored cells, every
                // owner stays −1.
                int id = queue.Dequeue(); int gx = id % 212; int gy = id / 212;
                int[] ns = { gx > 0 ? id - 1 : -1, gx + 1 < 212 ? id + 1 : -1, gy > 0 ? id - 212 : -1, gy + 1 < 108 ? id + 212 : -1 };
                foreach (int n in ns) if (n >= 0 && owner[n] < 0) { owner[n] = owner[id]; queue.Enqueue(n); }
            }
            // Keep each 0.25u tile whose image area, rounded outward by a
            // pixel, holds an opaque pixel.
            Color32[] pixels = texture.GetPixels32();
            tiles.Clear();
            for (int gy = 0; gy < 108; gy++) for (int gx = 0; gx < 212; gx++)
            {
                // Tile corner in layout units: column 10 is x 0 and row 0 is y −8.
                float tx = (gx - 10) * .25f, ty = -8f + gy * .25f;
                Vector2 a = Data.UV(tx, ty), b = Data.UV(tx + .25f, ty + .25f); bool visible = false;
                // Pixel bounds of the tile's image area, widened by one pixel each way and clamped
                // to the texture.
                int minX = Mathf.Max(0, Mathf.FloorToInt(a.x * texture.width) - 1), maxX = Mathf.Min(texture.width - 1, Mathf.CeilToInt(b.x * texture.width) + 1), minY = Mathf.Max(0, Mathf.FloorToInt(a.y * texture.height) - 1), maxY = Mathf.Min(texture.height - 1, Mathf.CeilToInt(b.y * texture.height) + 1);
                // Alpha of 128 or more counts as opaque, and the first hit ends the scan.
                for (int py = minY; py <= maxY && !visible; py++) for (int px = minX; px <= maxX; px++) if (pixels[py * texture.width + px].a >= 128) { visible = true; break; }
                // Recess is sampled at the tile centre.
                if (visible) tiles.Add(new Tile { X = tx, Y = ty, Owner = owner[gy * 212 + gx], Recess = Data.Backwall(tx + .125f, ty + .125f) });
            }
        }

        private void CreateBackground(Texture2D image)
        {
            GameObject go = new GameObject(Data.key + " / clean registered background");
            go.transform.SetParent(transform, false);
            background = new Material(Shader.Find("Moonmail2/Approved Layout Background")); background.SetTexture("_MainTex", image);
            backgroundMesh = new Mesh { name = Data.key + " / background" };
            // The quad reaches 0.15 past the image on each side and spans the view height plus 6
            // around y 7, scaled by upY; once a camera is set, FitBackground replaces these
            // corners.
            float left = Data.imageLeft - .15f, right = Data.imageLeft + Data.imageSpan + .15f,
                bottom = 7f - (Data.viewHeight + 6f) / (2f * Data.upY),
                top = 7f + (Data.viewHeight + 6f) / (2f * Data.upY);
            backgroundMesh.vertices = new[] { Data.Project(left, bottom, 35f), Data.Project(left, top, 35f), Data.Project(right, top, 35f), Data.Project(right, bottom, 35f) };
            backgroundMesh.uv = new[] { Data.UV(left, bottom), Data.UV(left, top), Data.UV(right, top), Data.UV(right, bottom) };
            backgroundMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 }; backgroundMesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = backgroundMesh; MeshRenderer r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = background; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        public void ResetTerrain()
        {
            // Fragments are removed with Destroy in play mode and DestroyImmediate in the editor.
            foreach (Fragment f in fragments) if (f.Root) { if (Application.isPlaying) Destroy(f.Root.gameObject); else DestroyImmediate(f.Root.gameObject); }
            // Clearing live before the rebuild means SyncMesh sees no previous cells, so a reset
            // spawns no fragments.
            fragments.Clear(); removed = 0; live.Clear();
            Model.LoadRegisteredCells(Data.columns, Data.rows, Data.cells);
            // revision −1 forces SyncMesh to rebuild even if the model's revision number is
            // unchanged.
            revision = -1; SyncMesh();
        }

        public MM2LayeredSpawn[] Spawns(int size)
        {
            // Only the two-per-side format is accepted, so exactly four registered anchors are
            // read.
            if (size != 2) throw new InvalidOperationException("Approved layouts require public equal 2v2");
            MM2LayeredSpawn[] s = new MM2LayeredSpawn[4];
            for (int i = 0; i < 4; i++)
            {
                MM2ApprovedLayoutData.Anchor a = Data.spawns[i];
                // Each anchor must stand on a floor that the model reports at its x, for a body of
                // the standard half-width and clearance.
                if (!Model.Floors(a.x, MM2LayeredBody.HalfWidth, MM2LayeredBody.Clearance).Contains(a.y))
                    throw new InvalidOperationException("Unsafe registered spawn " + Data.key + "/" + i);
                // An anchor within 2.1 horizontally and 2.2 vertically of any earlier one is
                // rejected.
                for (int j = 0; j < i; j++) if (Mathf.Abs(a.x - s[j].X) < 2.1f && Mathf.Abs(a.y - s[j].Y) < 2.2f)
                    throw new InvalidOperationException("Overlapping registered spawns");
                // FloorId counts quarter-unit rows from y −8; y 2 gives (2 + 8) / 0.25 = 40.
                s[i] = new MM2LayeredSpawn { UnitId = i, Side = a.side, Slot = a.slot, X = a.x, Y = a.y,
                    FloorId = Mathf.RoundToInt((a.y + 8f) / .25f) };
            }
            return s;
        }

        private void LateUpdate()
        {
            // The mesh syncs first so that fragments spawned by it step in the same frame; dt is
            // capped at 1/30 so a long frame moves them in one short step.
            SyncMesh(); StepFragments(Mathf.Min(Time.deltaTime, 1f / 30f)); FitBackground();
        }

        private void FitBackground()
        {
            if (!backgroundCamera || !backgroundMesh) return;
            // Camera displacement along the composition's up axis, measured from its reference
            // position.
            float verticalOffset = Vector3.Dot(backgroundCamera.transform.position -
                MM2TurquoiseComposition.CameraPosition, MM2TurquoiseComposition.CameraUp);
            // Half the camera's visible height plus a 0.15 margin, in view units.
            float halfHeight = backgroundCamera.orthographicSize + .15f,
                halfWidth = halfHeight * backgroundCamera.aspect;
            // Horizontally the quad covers at least the image plus margin and at least the
            // camera's width around x 24; vertically it follows the camera, with view units
            // converted to layout units through upY.
            float left = Mathf.Min(Data.imageLeft - .15f, 24f - halfWidth),
                right = Mathf.Max(Data.imageLeft + Data.imageSpan + .15f,
                    24f + halfWidth),
                bottom = 7f + (verticalOffset - halfHeight) / Data.upY,
                top = 7f + (verticalOffset + halfHeight) / Data.upY;
            Vector4 rectangle = new Vector4(left, bottom, right, top);
            // The mesh upload is skipped when the rectangle has moved less than 0.001 in total.
            if ((rectangle - lastBackgroundRect).sqrMagnitude < .000001f) return;
            lastBackgroundRect = rectangle;
            backgroundVertices[0] = Data.Project(left, bottom, 35f);
            backgroundVertices[1] = Data.Project(left, top, 35f);
            backgroundVertices[2] = Data.Project(right, top, 35f);
            backgroundVertices[3] = Data.Project(right, bottom, 35f);
            backgroundUV[0] = Data.UV(left, bottom);
            backgroundUV[1] = Data.UV(left, top);
            backgroundUV[2] = Data.UV(right, top);
            backgroundUV[3] = Data.UV(right, bottom);
            backgroundMesh.vertices = backgroundVertices;
            backgroundMesh.uv = backgroundUV;
            backgroundMesh.RecalculateBounds();
        }

        private void StepFragments(float dt)
        {
            for (int i = fragments.Count - 1; i >= 0; i--)
            {
                Fragment f = fragments[i]; f.Age += dt;
                // Each fragment is removed six seconds after spawning, whether or not it has
                // settled.
                if (f.Age > 6f) { Destroy(f.Root.gameObject); fragments.RemoveAt(i); continue; }
                if (f.Settled) continue;
                // Position advances by the velocity from before this step plus a half-acceleration
                // term, and only then does velocity gain this step's gravity.
                Vector2 n = f.Position + f.Velocity * dt + Vector2.down * (4.9f * dt * dt);
                f.Velocity += Vector2.down * (MM2Ballistics.Gravity * dt);
                MM2LayeredTerrain.Hit hit;
                // A swept test of radius 0.06 along the move; on contact the fragment stops at the
                // hit point and is never moved again.
                if (Model.Sweep(f.Position.x, f.Position.y, n.x, n.y, .06f, out hit)) { n = new Vector2(hit.X, hit.Y); f.Settled = true; }
                f.Position = n; f.Root.position = Data.Project(n.x, n.y, -1.3f);
                // Spins at 130 degrees per second about z, only while falling.
                f.Root.Rotate(0f, 0f, dt * 130f);
            }
        }

        private void SpawnFragment(MM2LayeredTerrain.RenderCell cell)
        {
            // At most 48 fragments exist at once; further calls are dropped.
            if (fragments.Count >= 48) return;
            if (!fragmentMesh)
            {
                // A tetrahedron shared by every fragment, built on first use.
                fragmentMesh = new Mesh { name = "Approved mineral fracture" };
                fragmentMesh.vertices = new[] { new Vector3(-.07f, -.03f, -.04f), new Vector3(.10f, -.04f, -.03f), new Vector3(.02f, .09f, -.02f), new Vector3(0, 0, .09f) };
                fragmentMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
                fragmentMesh.triangles = new[] { 0, 2, 1, 0, 1, 3, 1, 2, 3, 2, 0, 3 }; fragmentMesh.RecalculateNormals();
            }
            GameObject go = new GameObject("Localized stone fragment"); go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = fragmentMesh; go.AddComponent<MeshRenderer>().sharedMaterial = stone;
            // Starts at the cell centre with a launch derived from the cell's index, so a given
            // cell always breaks the same way. Index 385 gives 385 % 7 = 0 and 385 % 5 = 0, so
            // velocity (−1.35, 1.2); x ranges from −1.35 to 1.35 and y from 1.2 to 2.0.
            Fragment f = new Fragment { Root = go.transform, Position = new Vector2((cell.X + .5f) * .25f, cell.Y + .125f), Velocity = new Vector2((cell.Source % 7 - 3) * .45f, 1.2f + (cell.Source % 5) * .2f) };
            go.transform.position = Data.Project(f.Position.x, f.Position.y, -1.3f); fragments.Add(f);
        }

        public void SyncMesh()
        {
            // Does nothing before Initialize, or when the terrain has not changed since the last
            // rebuild.
            if (Model == null || revision == Model.Revision) return;
            // The diff runs only when cells were removed since the last rebuild and a previous
            // cell set exists.
            if (Model.RemovedCells > removed && live.Count > 0)
            {
                HashSet<int> current = new HashSet<int>();
                foreach (MM2LayeredTerrain.RenderCell c in Model.RenderCells()) current.Add(c.Source);
                // At most 18 vanished cells per rebuild become fragments, further limited by the
                // cap of 48.
                int shown = 0; foreach (KeyValuePair<int, MM2LayeredTerrain.RenderCell> kv in live)
                    if (!current.Contains(kv.Key) && shown++ < 18) SpawnFragment(kv.Value);
            }
            removed = Model.RemovedCells; live.Clear();
            foreach (MM2LayeredTerrain.RenderCell c in Model.RenderCells()) live[c.Source] = c;
            fractured.Clear();
            // A nearby offset/height mismatch means connectivity has split
            // until the next registered reset, so draw that cluster as loose stone.
            foreach (MM2LayeredTerrain.RenderCell c in live.Values)
            {
                // Checks the 5 by 5 block of authored neighbours around each live cell. A
                // neighbour that is gone, or no longer at the same column and row offset, marks
                // the cell fractured, so cells within two of a crater count as fractured too.
                for (int oy = -2; oy <= 2; oy++) for (int ox = -2; ox <= 2; ox++)
                {
                    int nx = c.Source % 192 + ox, ny = c.Source / 192 + oy, source = ny * 192 + nx;
                    if (nx < 0 || nx >= 192 || ny < 0 || ny >= 104 || !originalCells.Contains(source)) continue;
                    MM2LayeredTerrain.RenderCell o;
                    if (!live.TryGetValue(source, out o) || o.X != c.X + ox || Mathf.Abs(o.Y - (c.Y + oy * .25f)) > .001f)
                        fractured.Add(c.Source);
                }
            }
            vertices.Clear(); uv.Clear(); foreach (List<int> t in triangles) t.Clear();
            foreach (Tile tile in tiles)
            {
                MM2LayeredTerrain.RenderCell owner;
                if (!live.TryGetValue(tile.Owner, out owner)) continue;
                // offset is how far the owner has moved from its authored height (y −8 plus its
                // row times 0.25), so the image tiles shift with their cell.
                float offset = owner.Y - (-8f + (tile.Owner / 192) * .25f),
                    z = tile.Recess ? 2.4f : -1.2f;
                // The tile's own index in the authored grid; tiles in padding or flood-filled
                // space have an index different from their owner's.
                int tileId = Mathf.FloorToInt((tile.Y + 8f) / .25f) * 192 + Mathf.FloorToInt(tile.X / .25f);
                // Front tiles that are not on their owner's own cell sit at depth 0.6 instead of
                // −1.2.
                if (!tile.Recess && tileId != tile.Owner) z = .6f;
                // A fractured owner hides its image tiles, except the recess tile on its own cell.
                if (!fractured.Contains(tile.Owner) || (tileId == tile.Owner && tile.Recess)) ImageQuad(tile.X, tile.Y, offset, z);
            }
            foreach (MM2LayeredTerrain.RenderCell c in live.Values)
            {
                float left = c.X * .25f, right = left + .25f, bottom = c.Y, top = bottom + .25f;
                // A fractured cell gets a bare stone front face where its image was.
                if (fractured.Contains(c.Source))
                {
                    int rock = vertices.Count;
                    foreach (Vector3 v in new[] { new Vector3(left, bottom, -1.2f), new Vector3(left, top, -1.2f), new Vector3(right, top, -1.2f), new Vector3(right, bottom, -1.2f) })
                    { vertices.Add(v); uv.Add(new Vector2(v.x, v.y) / 2.4f); }
                    triangles[1].AddRange(new[] { rock, rock + 1, rock + 2, rock, rock + 2, rock + 3 });
                }
                int q = vertices.Count;
                // Every live cell gets a back face at depth 0.8, wound opposite to the front face.
                foreach (Vector3 v in new[] { new Vector3(right, bottom, .8f), new Vector3(right, top, .8f), new Vector3(left, top, .8f), new Vector3(left, bottom, .8f) })
                { vertices.Add(v); uv.Add(new Vector2(v.x, v.y) / 2.4f); }
                triangles[1].AddRange(new[] { q, q + 1, q + 2, q, q + 2, q + 3 });
                // A cap goes on each side without an aligned live neighbour, so a displaced
                // neighbour exposes the edge as well.
                if (!Neighbor(c, 0, 1)) Cap(left, top, right, top, 0, 1, fractured.Contains(c.Source));
                if (!Neighbor(c, 0, -1)) Cap(right, bottom, left, bottom, 0, -1, fractured.Contains(c.Source));
                if (!Neighbor(c, -1, 0)) Cap(left, bottom, left, top, -1, 0, fractured.Contains(c.Source));
                if (!Neighbor(c, 1, 0)) Cap(right, top, right, bottom, 1, 0, fractured.Contains(c.Source));
            }
            // Submesh order is front image, then stone, matching the renderer's materials.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.subMeshCount = 2;
            for (int i = 0; i < 2; i++) mesh.SetTriangles(triangles[i], i, false);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); revision = Model.Revision;
        }

        private bool Neighbor(MM2LayeredTerrain.RenderCell c, int dx, int dy)
        {
            int x = c.Source % 192 + dx, y = c.Source / 192 + dy;
            MM2LayeredTerrain.RenderCell other;
            // A side counts as covered only when the authored neighbour is still live and sits
            // exactly one column, or one quarter-unit row, away in the current layout.
            return x >= 0 && x < 192 && y >= 0 && y < 104 &&
                live.TryGetValue(y * 192 + x, out other) && other.X == c.X + dx &&
                Mathf.Abs(other.Y - (c.Y + dy * .25f)) < .001f;
        }

        private void ImageQuad(float x, float y, float offset, float z)
        {
            int start = vertices.Count;
            // Vertices are projected with the owner's offset while UVs use the authored position,
            // so the image content moves with the cell.
            foreach (Vector2 p in new[] { new Vector2(x, y), new Vector2(x, y + .25f), new Vector2(x + .25f, y + .25f), new Vector2(x + .25f, y) })
            { vertices.Add(Data.Project(p.x, p.y + offset, z)); uv.Add(Data.UV(p.x, p.y)); }
            triangles[0].AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }

        // Every exposed live edge receives a front and a back wall band.
        private void Cap(float ax, float ay, float bx, float by, float nx, float ny, bool broken)
        {
            // The first band runs from depth −1.2 to 0. Intact edges project their front corners
            // with Data.Project like the image quads, while broken edges keep raw coordinates like
            // the bare stone face. The UV uses depth in place of the axis along the edge normal,
            // so a top edge maps (x, z) / 2.4 and the band is not stretched.
            int start = vertices.Count;
            foreach (Vector3 v in new[] {
                broken ? new Vector3(ax, ay, -1.2f) : Data.Project(ax, ay, -1.2f),
                new Vector3(ax, ay, 0), new Vector3(bx, by, 0), broken ? new Vector3(bx, by, -1.2f) : Data.Project(bx, by, -1.2f) })
            { vertices.Add(v); uv.Add(new Vector2(nx == 0 ? v.x : v.z, ny == 0 ? v.y : v.z) / 2.4f); }
            triangles[1].AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            start = vertices.Count;
            // The second band continues from 0 back to the back face at 0.8.
            foreach (Vector3 v in new[] { new Vector3(ax, ay, 0), new Vector3(ax, ay, 0.8f), new Vector3(bx, by, 0.8f), new Vector3(bx, by, 0) })
            { vertices.Add(v); uv.Add(new Vector2(nx == 0 ? v.x : v.z, ny == 0 ? v.y : v.z) / 2.4f); }
            triangles[1].AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }

        private void OnDestroy()
        {
            // Meshes and materials created with new are not freed along with the GameObject, so
            // each is destroyed explicitly; unassigned ones are skipped.
            foreach (UnityEngine.Object o in new UnityEngine.Object[]
                { mesh, backgroundMesh, fragmentMesh, front, stone, background })
                if (o) { if (Application.isPlaying) Destroy(o); else DestroyImmediate(o); }
        }
    }
}
