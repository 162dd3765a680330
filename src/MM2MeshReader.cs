/*
 * Produces positions, normals, tangents, the first UV set and per-submesh triangle index lists for
 * a mesh. A readable mesh uses its CPU arrays directly. Otherwise the code copies each vertex
 * stream once into a cache and decodes every attribute by its format into a shared scratch array,
 * which a per-attribute writer then stores. Any exception logs a warning and returns false, and
 * the outputs may already be partly filled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
// Vertex/normal/tangent/uv reader shared by carrier meshes: reads the CPU copy when the mesh is
// readable, otherwise decodes the GPU vertex and index buffers.
public static class MM2MeshReader
{
    /// <summary>
    /// Returns true only when vertices exist. Submeshes that are not triangle lists get empty index
    /// arrays.
    /// </summary>
    public static bool TryRead(Mesh m, out Vector3[] pos, out Vector3[] nrm, out Vector4[] tan, out Vector2[] uv, out int[][] sub)
    {
        pos = null; nrm = null; tan = null; uv = null; sub = null;
        if (m.isReadable)
        {
            pos = m.vertices; nrm = m.normals; tan = m.tangents; uv = m.uv;
            sub = new int[m.subMeshCount][];
            for (int s = 0; s < m.subMeshCount; s++) sub[s] = m.GetTopology(s) == MeshTopology.Triangles ? m.GetTriangles(s) : new int[0];
            return pos != null && pos.Length > 0;
        }
        try
        {
            m.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
            m.indexBufferTarget |= GraphicsBuffer.Target.Raw;
            // Keyed by stream index, so attributes sharing an interleaved stream download its
            // bytes only once.
            var cache = new Dictionary<int, byte[]>();
            int n = m.vertexCount;
            pos = new Vector3[n];
            float[] c = new float[4];
            // A local copy is needed because a lambda cannot capture an out parameter.
            var positions = pos;
            // Position is always read. Normal, tangent and UV stay null when the mesh lacks them.
            Read(m, VertexAttribute.Position, cache, n, (i, v) => positions[i] = new Vector3(v[0], v[1], v[2]), c);
            if (m.HasVertexAttribute(VertexAttribute.Normal))
            {
                nrm = new Vector3[n];
                var a = nrm;
                Read(m, VertexAttribute.Normal, cache, n, (i, v) => a[i] = new Vector3(v[0], v[1], v[2]), c);
            }
            if (m.HasVertexAttribute(VertexAttribute.Tangent))
            {
                tan = new Vector4[n];
                var a = tan;
                Read(m, VertexAttribute.Tangent, cache, n, (i, v) => a[i] = new Vector4(v[0], v[1], v[2], v[3]), c);
            }
            if (m.HasVertexAttribute(VertexAttribute.TexCoord0))
            {
                uv = new Vector2[n];
                var a = uv;
                Read(m, VertexAttribute.TexCoord0, cache, n, (i, v) => a[i] = new Vector2(v[0], v[1]), c);
            }
            byte[] ib;
            using (var ibuf = m.GetIndexBuffer()) { ib = new byte[ibuf.count * ibuf.stride]; ibuf.GetData(ib); }
            // Indices are 2 or 4 bytes wide, and baseVertex is added to each. For example, 16-bit
            // with indexStart 6 reads index 0 from bytes 12 and 13.
            bool ib16 = m.indexFormat == IndexFormat.UInt16;
            sub = new int[m.subMeshCount][];
            for (int s = 0; s < m.subMeshCount; s++)
            {
                SubMeshDescriptor d = m.GetSubMesh(s);
                if (d.topology != MeshTopology.Triangles) { sub[s] = new int[0]; continue; }
                var tri = new int[d.indexCount];
                for (int t = 0; t < d.indexCount; t++)
                    tri[t] = (ib16 ? BitConverter.ToUInt16(ib, (d.indexStart + t) * 2) : BitConverter.ToInt32(ib, (d.indexStart + t) * 4)) + d.baseVertex;
                sub[s] = tri;
            }
            return n > 0;
        }
        catch (Exception e)
        {
            Debug.LogWarning("MM2MeshReader: cannot read mesh '" + m.name + "' (" + e.Message + "). Enable Read/Write on the model import.");
            return false;
        }
    }

    static void Read(Mesh m, VertexAttribute attr, Dictionary<int, byte[]> streams, int n, Action<int, float[]> put, float[] c)
    {
        // Where the attribute sits inside its stream's interleaved vertex layout.
        int stream = m.GetVertexAttributeStream(attr), offset = m.GetVertexAttributeOffset(attr);
        int dim = m.GetVertexAttributeDimension(attr);
        VertexAttributeFormat fmt = m.GetVertexAttributeFormat(attr);
        int stride = m.GetVertexBufferStride(stream);
        byte[] d;
        if (!streams.TryGetValue(stream, out d))
        {
            using (var vb = m.GetVertexBuffer(stream)) { d = new byte[vb.count * vb.stride]; vb.GetData(d); }
            streams[stream] = d;
        }
        // Element size in bytes: 4 for 32-bit formats, 2 for 16-bit, and 1 otherwise.
        int es = fmt == VertexAttributeFormat.Float32 || fmt == VertexAttributeFormat.UInt32 || fmt == VertexAttributeFormat.SInt32 ? 4
            : fmt == VertexAttributeFormat.Float16 || fmt == VertexAttributeFormat.UNorm16 || fmt == VertexAttributeFormat.SNorm16 ? 2 : 1;
        for (int i = 0; i < n; i++)
        {
            // Missing components default to (0,0,0,1), so a three-component tangent gets w = 1.
            c[0] = c[1] = c[2] = 0f; c[3] = 1f;
            for (int k = 0; k < dim && k < 4; k++)
            {
                // For example, with stride 32, offset 12 and Float32, component 1 of vertex 2 sits
                // at 2*32+12+4 = 80.
                int p = i * stride + offset + k * es;
                switch (fmt)
                {
                    case VertexAttributeFormat.Float32: c[k] = BitConverter.ToSingle(d, p); break;
                    case VertexAttributeFormat.Float16: c[k] = Mathf.HalfToFloat(BitConverter.ToUInt16(d, p)); break;
                    case VertexAttributeFormat.UNorm16: c[k] = BitConverter.ToUInt16(d, p) / 65535f; break;
                    // The clamp makes -32768 map to exactly -1 rather than slightly below it.
                    case VertexAttributeFormat.SNorm16: c[k] = Mathf.Max(-1f, BitConverter.ToInt16(d, p) / 32767f); break;
                    case VertexAttributeFormat.UNorm8: c[k] = d[p] / 255f; break;
                    case VertexAttributeFormat.SNorm8: c[k] = Mathf.Max(-1f, unchecked((sbyte)d[p]) / 127f); break;
                    // Any other format reads as 0.
                    default: c[k] = 0f; break;
                }
            }
            // put receives the shared scratch array, so it must copy the values out before the
            // next vertex overwrites them.
            put(i, c);
        }
    }
}
}
