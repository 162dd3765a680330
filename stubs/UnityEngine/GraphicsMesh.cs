// Stand-in for Unity's Mesh and GraphicsBuffer (not Unity): only the members the game calls. A Mesh holds its
// vertex data on the CPU; its "GPU" buffers are byte copies in the layout the mesh reports. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Mesh keeps each vertex channel as its own array, resized together when the vertex count
    /// changes, and stores triangles per submesh as absolute vertex indices. Layout queries, vertex
    /// and index buffers and submesh descriptors are derived on demand from those arrays, with
    /// every present channel packed as Float32 into one interleaved stream. GraphicsHost builds
    /// each primitive mesh once and caches it until the statics are reset.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32 }

        readonly byte[] data;

        internal GraphicsBuffer(byte[] data, int count, int stride) { this.data = data; this.count = count; this.stride = stride; }

        public int count { get; }
        public int stride { get; }

        public void GetData(Array data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            int n = Math.Min(Buffer.ByteLength(data), this.data.Length);
            Buffer.BlockCopy(this.data, 0, data, 0, n);
        }

        /// <summary>
        /// Empty here, since the buffer holds only a managed byte array, while Unity releases the
        /// buffer's GPU resource.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms;
        Vector4[] tans;
        readonly Vector4[][] uvs = new Vector4[8][]; // per channel; null when absent
        readonly int[] uvDims = new int[8];
        Color[] cols;
        BoneWeight[] weights;
        Matrix4x4[] binds = new Matrix4x4[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        Bounds bnds;

        public Mesh() { name = ""; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;
        /// <summary>
        /// Always true here, while Unity reports false for meshes imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public Bounds bounds { get { return bnds; } set { bnds = value; } }

        public void MarkDynamic() { }

        public void Clear()
        {
            verts = new Vector3[0]; norms = null; tans = null; cols = null; weights = null;
            for (int c = 0; c < uvs.Length; c++) { uvs[c] = null; uvDims[c] = 0; }
            int n = subs.Count; subs = new List<int[]>();
            for (int i = 0; i < Math.Max(1, n); i++) subs.Add(new int[0]);
            bnds = default;
        }

        // ---- vertex channels ----
        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set { SetVertexArray(value == null ? new Vector3[0] : (Vector3[])value.Clone()); RecalculateBounds(); }
        }

        void SetVertexArray(Vector3[] v)
        {
            int n = v.Length;
            if (n != verts.Length)
            {
                norms = Resize(norms, n); tans = Resize(tans, n);
                for (int c = 0; c < uvs.Length; c++) uvs[c] = Resize(uvs[c], n);
                cols = Resize(cols, n); weights = Resize(weights, n);
            }
            verts = v;
        }

        static T[] Resize<T>(T[] a, int n)
        {
            if (a == null) return null;
            Array.Resize(ref a, n);
            return a;
        }

        bool ChannelOk<T>(T[] value, string what, out T[] result)
        {
            result = null;
            if (value == null || value.Length == 0) return true;
            if (value.Length != verts.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return false;
            }
            result = (T[])value.Clone();
            return true;
        }

        public Vector3[] normals
        {
            get { return norms == null ? new Vector3[0] : (Vector3[])norms.Clone(); }
            set { if (ChannelOk(value, "normals", out var r)) norms = r; }
        }

        public Vector4[] tangents
        {
            get { return tans == null ? new Vector4[0] : (Vector4[])tans.Clone(); }
            set { if (ChannelOk(value, "tangents", out var r)) tans = r; }
        }

        public Vector2[] uv { get { return UV2D(0); } set { SetUVArray(0, value); } }
        public Vector2[] uv2 { get { return UV2D(1); } set { SetUVArray(1, value); } }

        Vector2[] UV2D(int channel)
        {
            var a = uvs[channel];
            if (a == null) return new Vector2[0];
            var r = new Vector2[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = new Vector2(a[i].x, a[i].y);
            return r;
        }

        void StoreUVs(int channel, int dim, int count, Func<int, Vector4> get)
        {
            if (channel < 0 || channel >= uvs.Length) throw new ArgumentOutOfRangeException(nameof(channel), "The uv index is invalid. Must be in the range 0 to 7.");
            if (count == 0) { uvs[channel] = null; uvDims[channel] = 0; return; }
            if (count != verts.Length)
            {
                Debug.LogError("Mesh.uv" + (channel == 0 ? "" : (channel + 1).ToString()) + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            var a = new Vector4[count];
            for (int i = 0; i < count; i++) a[i] = get(i);
            uvs[channel] = a; uvDims[channel] = dim;
        }

        public BoneWeight[] boneWeights
        {
            get { return weights == null ? new BoneWeight[0] : (BoneWeight[])weights.Clone(); }
            set { if (ChannelOk(value, "boneWeights", out var r)) weights = r; }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])binds.Clone(); }
            set { binds = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        }

        public void SetVertices(List<Vector3> inVertices) { SetVertexArray(inVertices == null ? new Vector3[0] : inVertices.ToArray()); }
        public void SetNormals(List<Vector3> inNormals) { if (ChannelOk(inNormals?.ToArray(), "normals", out var r)) norms = r; }
        public void SetTangents(List<Vector4> inTangents) { if (ChannelOk(inTangents?.ToArray(), "tangents", out var r)) tans = r; }
        public void SetColors(List<Color> inColors) { if (ChannelOk(inColors?.ToArray(), "colors", out var r)) cols = r; }

        public void SetUVs(int channel, List<Vector2> uvs) { StoreUVs(channel, 2, uvs?.Count ?? 0, i => new Vector4(uvs[i].x, uvs[i].y, 0f, 0f)); }
        void SetUVArray(int channel, Vector2[] uvs) { StoreUVs(channel, 2, uvs?.Length ?? 0, i => new Vector4(uvs[i].x, uvs[i].y, 0f, 0f)); }
        public void SetUVs(int channel, List<Vector3> uvs) { StoreUVs(channel, 3, uvs?.Count ?? 0, i => new Vector4(uvs[i].x, uvs[i].y, uvs[i].z, 0f)); }
        public void SetUVs(int channel, List<Vector4> uvs) { StoreUVs(channel, 4, uvs?.Count ?? 0, i => uvs[i]); }

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(verts); }
        public void GetNormals(List<Vector3> normals) { normals.Clear(); if (norms != null) normals.AddRange(norms); }
        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            var a = channel >= 0 && channel < this.uvs.Length ? this.uvs[channel] : null;
            if (a != null) foreach (var q in a) uvs.Add(new Vector2(q.x, q.y));
        }

        // ---- index data (stored as absolute vertex indices per submesh) ----
        public int subMeshCount
        {
            get { return subs.Count; }
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (subs.Count < value) subs.Add(new int[0]);
                if (subs.Count > value) subs.RemoveRange(value, subs.Count - value);
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int s = 0; s < subs.Count; s++) all.AddRange(subs[s]);
                return all.ToArray();
            }
            set
            {
                var t = value ?? new int[0];
                if (!IndicesOk(t, 0)) return;
                subs = new List<int[]> { (int[])t.Clone() };
                RecalculateBounds();
            }
        }

        bool IndicesOk(IList<int> t, int baseVertex)
        {
            if (t.Count % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            for (int i = 0; i < t.Count; i++)
            {
                int v = t[i] + baseVertex;
                if (v < 0 || v >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + t.Count + ", VertexCount: " + verts.Length); return false; }
            }
            return true;
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetTriangles((IList<int>)(triangles ?? new int[0]), submesh, calculateBounds, baseVertex);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            SetTriangles((IList<int>)(triangles ?? new List<int>()), submesh, calculateBounds, baseVertex);
        }

        void SetTriangles(IList<int> t, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (!IndicesOk(t, baseVertex)) return;
            var a = new int[t.Count];
            for (int i = 0; i < a.Length; i++) a[i] = t[i] + baseVertex;
            subs[submesh] = a;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            return (int[])subs[submesh].Clone();
        }

        public void GetTriangles(List<int> triangles, int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            triangles.Clear(); triangles.AddRange(subs[submesh]);
        }

        public MeshTopology GetTopology(int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Failed getting topology. Submesh index is out of bounds.");
            // Always Triangles here, because indices can only be stored through SetTriangles,
            // while Unity returns the topology a submesh was given.
            return MeshTopology.Triangles;
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= subs.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range.");
            int start = 0;
            for (int s = 0; s < index; s++) start += subs[s].Length;
            // Indices are stored as absolute vertex numbers, so baseVertex is 0.
            return new SubMeshDescriptor(start, subs[index].Length, MeshTopology.Triangles);
        }

        // ---- recalculation ----
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bnds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            for (int i = 1; i < verts.Length; i++) { lo = Vector3.Min(lo, verts[i]); hi = Vector3.Max(hi, verts[i]); }
            bnds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        // Area-weighted face normals summed per vertex index, then normalised.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var t in subs)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 f = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 0f ? n[i].normalized : Vector3.zero;
            norms = n;
        }

        /// <summary>
        /// Empty here, so tangents stay as last set, while Unity computes them from the normals and
        /// the first UV channel.
        /// </summary>
        public void RecalculateTangents() { }

        // ---- vertex/index buffer layout: one interleaved stream of Float32 attributes ----
        static readonly VertexAttribute[] LayoutOrder = { VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.Tangent, VertexAttribute.Color,
            VertexAttribute.TexCoord0, VertexAttribute.TexCoord1, VertexAttribute.TexCoord2, VertexAttribute.TexCoord3,
            VertexAttribute.TexCoord4, VertexAttribute.TexCoord5, VertexAttribute.TexCoord6, VertexAttribute.TexCoord7 };

        int Dimension(VertexAttribute a)
        {
            switch (a)
            {
                case VertexAttribute.Position: return 3;
                case VertexAttribute.Normal: return norms != null ? 3 : 0;
                case VertexAttribute.Tangent: return tans != null ? 4 : 0;
                case VertexAttribute.Color: return cols != null ? 4 : 0;
                default:
                    {
                        int c = a - VertexAttribute.TexCoord0;
                        return c >= 0 && c < uvs.Length && uvs[c] != null ? uvDims[c] : 0;
                    }
            }
        }

        public bool HasVertexAttribute(VertexAttribute attr) { return Dimension(attr) > 0; }
        public int GetVertexAttributeDimension(VertexAttribute attr) { return Dimension(attr); }
        /// <summary>
        /// Always Float32 here, matching what GetVertexBuffer writes, while Unity reports each
        /// attribute's stored format, which may be a compressed one.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) { return VertexAttributeFormat.Float32; }
        public int GetVertexAttributeStream(VertexAttribute attr) { return HasVertexAttribute(attr) ? 0 : -1; }

        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            if (!HasVertexAttribute(attr)) return -1;
            int off = 0;
            foreach (var a in LayoutOrder) { if (a == attr) return off; off += Dimension(a) * 4; }
            return -1;
        }

        public int GetVertexBufferStride(int stream)
        {
            if (stream != 0) return 0;
            int s = 0;
            foreach (var a in LayoutOrder) s += Dimension(a) * 4;
            return s;
        }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index), "Mesh has only vertex stream 0.");
            int stride = GetVertexBufferStride(0), n = verts.Length;
            var data = new byte[stride * n];
            var floats = new float[stride / 4];
            for (int i = 0; i < n; i++)
            {
                int k = 0;
                floats[k++] = verts[i].x; floats[k++] = verts[i].y; floats[k++] = verts[i].z;
                if (norms != null) { floats[k++] = norms[i].x; floats[k++] = norms[i].y; floats[k++] = norms[i].z; }
                if (tans != null) { floats[k++] = tans[i].x; floats[k++] = tans[i].y; floats[k++] = tans[i].z; floats[k++] = tans[i].w; }
                if (cols != null) { floats[k++] = cols[i].r; floats[k++] = cols[i].g; floats[k++] = cols[i].b; floats[k++] = cols[i].a; }
                for (int c = 0; c < uvs.Length; c++)
                {
                    if (uvs[c] == null) continue;
                    var q = uvs[c][i];
                    floats[k++] = q.x; floats[k++] = q.y;
                    if (uvDims[c] > 2) floats[k++] = q.z;
                    if (uvDims[c] > 3) floats[k++] = q.w;
                }
                Buffer.BlockCopy(floats, 0, data, i * stride, stride);
            }
            return new GraphicsBuffer(data, n, stride);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            var all = triangles;
            bool u16 = indexFormat == IndexFormat.UInt16;
            int stride = u16 ? 2 : 4;
            var data = new byte[all.Length * stride];
            for (int i = 0; i < all.Length; i++)
            {
                if (u16) BitConverter.TryWriteBytes(new Span<byte>(data, i * 2, 2), (ushort)all[i]);
                else BitConverter.TryWriteBytes(new Span<byte>(data, i * 4, 4), all[i]);
            }
            return new GraphicsBuffer(data, all.Length, stride);
        }

        // ---- plumbing for SkinnedMeshRenderer.BakeMesh and primitive meshes ----
        internal void CopyInto(Mesh dst, Vector3[] newVerts, Vector3[] newNorms)
        {
            dst.verts = newVerts;
            dst.norms = newNorms;
            dst.tans = tans == null ? null : (Vector4[])tans.Clone();
            for (int c = 0; c < uvs.Length; c++) { dst.uvs[c] = uvs[c] == null ? null : (Vector4[])uvs[c].Clone(); dst.uvDims[c] = uvDims[c]; }
            dst.cols = cols == null ? null : (Color[])cols.Clone();
            dst.weights = null;
            dst.binds = new Matrix4x4[0];
            dst.subs = new List<int[]>();
            foreach (var s in subs) dst.subs.Add((int[])s.Clone());
            dst.indexFormat = indexFormat;
            dst.RecalculateBounds();
        }

        internal Vector3[] RawVertices => verts;
        internal Vector3[] RawNormals => norms;
        internal BoneWeight[] RawWeights => weights;
        internal Matrix4x4[] RawBindposes => binds;
    }

    internal static partial class GraphicsHost
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh PrimitiveMesh(PrimitiveType t)
        {
            if (primitives.TryGetValue(t, out var m) && m != null) return m;
            m = BuildPrimitive(t);
            primitives[t] = m;
            return m;
        }

        /// <summary>
        /// The sphere and cylinder tessellations are this stub's own, so their vertex and triangle
        /// counts differ from Unity's built-in primitive meshes.
        /// </summary>
        static Mesh BuildPrimitive(PrimitiveType t)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            void Quad(Vector3 c, Vector3 right, Vector3 up)
            {
                // A face centred at c spanning +-right and +-up, facing right x up (towards the viewer, clockwise in Unity).
                Vector3 normal = Vector3.Cross(up, right).normalized;
                int b = v.Count;
                v.Add(c - right - up); v.Add(c + right - up); v.Add(c - right + up); v.Add(c + right + up);
                for (int i = 0; i < 4; i++) n.Add(normal);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1));
                tri.Add(b); tri.Add(b + 2); tri.Add(b + 1); tri.Add(b + 2); tri.Add(b + 3); tri.Add(b + 1);
            }
            string name;
            switch (t)
            {
                case PrimitiveType.Quad:
                    name = "Quad";
                    Quad(Vector3.zero, new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0));
                    break;
                case PrimitiveType.Cube:
                    name = "Cube";
                    Quad(new Vector3(0, 0, -0.5f), new Vector3(0.5f, 0, 0), new Vector3(0, 0.5f, 0));   // front (-Z)
                    Quad(new Vector3(0, 0, 0.5f), new Vector3(-0.5f, 0, 0), new Vector3(0, 0.5f, 0));   // back (+Z)
                    Quad(new Vector3(0.5f, 0, 0), new Vector3(0, 0, 0.5f), new Vector3(0, 0.5f, 0));    // right (+X)
                    Quad(new Vector3(-0.5f, 0, 0), new Vector3(0, 0, -0.5f), new Vector3(0, 0.5f, 0));  // left (-X)
                    Quad(new Vector3(0, 0.5f, 0), new Vector3(0.5f, 0, 0), new Vector3(0, 0, 0.5f));    // top (+Y)
                    Quad(new Vector3(0, -0.5f, 0), new Vector3(0.5f, 0, 0), new Vector3(0, 0, -0.5f));  // bottom (-Y)
                    break;
                case PrimitiveType.Sphere:
                    {
                        name = "Sphere";
                        const int rings = 12, segs = 24;
                        for (int r = 0; r <= rings; r++)
                        {
                            float phi = Mathf.PI * r / rings;
                            for (int s = 0; s <= segs; s++)
                            {
                                float th = 2f * Mathf.PI * s / segs;
                                var d = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th));
                                v.Add(d * 0.5f); n.Add(d); uv.Add(new Vector2((float)s / segs, 1f - (float)r / rings));
                            }
                        }
                        for (int r = 0; r < rings; r++)
                            for (int s = 0; s < segs; s++)
                            {
                                int a = r * (segs + 1) + s, b = a + segs + 1;
                                tri.Add(a); tri.Add(a + 1); tri.Add(b);
                                tri.Add(a + 1); tri.Add(b + 1); tri.Add(b);
                            }
                        break;
                    }
                default: // Cylinder: radius 0.5, height 2 along Y
                    {
                        name = "Cylinder";
                        const int segs = 20;
                        for (int s = 0; s <= segs; s++)
                        {
                            float th = 2f * Mathf.PI * s / segs;
                            var d = new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th));
                            v.Add(d * 0.5f + Vector3.down); n.Add(d); uv.Add(new Vector2((float)s / segs, 0));
                            v.Add(d * 0.5f + Vector3.up); n.Add(d); uv.Add(new Vector2((float)s / segs, 1));
                        }
                        for (int s = 0; s < segs; s++)
                        {
                            int a = s * 2;
                            tri.Add(a); tri.Add(a + 1); tri.Add(a + 2);
                            tri.Add(a + 1); tri.Add(a + 3); tri.Add(a + 2);
                        }
                        foreach (float y in new[] { 1f, -1f })
                        {
                            int c = v.Count;
                            var up = new Vector3(0, y, 0);
                            v.Add(up); n.Add(up); uv.Add(new Vector2(0.5f, 0.5f));
                            for (int s = 0; s <= segs; s++)
                            {
                                float th = 2f * Mathf.PI * s / segs;
                                v.Add(new Vector3(Mathf.Cos(th) * 0.5f, y, Mathf.Sin(th) * 0.5f)); n.Add(up);
                                uv.Add(new Vector2(Mathf.Cos(th) * 0.5f + 0.5f, Mathf.Sin(th) * 0.5f + 0.5f));
                            }
                            for (int s = 0; s < segs; s++)
                            {
                                if (y > 0) { tri.Add(c); tri.Add(c + s + 2); tri.Add(c + s + 1); }
                                else { tri.Add(c); tri.Add(c + s + 1); tri.Add(c + s + 2); }
                            }
                        }
                        break;
                    }
            }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
            return mesh;
        }

        static void ResetPrimitives() { primitives.Clear(); }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4, TexCoord1 = 5, TexCoord2 = 6, TexCoord3 = 7, TexCoord4 = 8, TexCoord5 = 9, TexCoord6 = 10, TexCoord7 = 11 }

    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5, UInt8 = 6, SInt8 = 7, UInt16 = 8, SInt16 = 9, UInt32 = 10, SInt32 = 11 }

    public struct SubMeshDescriptor
    {
        internal SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = 0;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
    }
}
