/*
 * Builds a quad facing the camera, textured with the ridge background, and gives it its own copy
 * of the quad mesh and its own material. Each LateUpdate it scales the quad to cover the
 * orthographic view plus the camera's vertical drift. It rewrites the UVs so the image keeps a
 * fixed world size and only the margin grows. OnDestroy frees both owned objects.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2 {
    // Background plate for the Approved Ridge. It owns its own material and
    // mesh and releases them when destroyed.
    [DefaultExecutionOrder(210)]
    public sealed class MM2ApprovedRidgeBackdrop : MonoBehaviour {
        public const string BackgroundSha256 =
            "cd50105c357629398b588c7f87cccb11916854f66d2ca60a65ff7b32809b04e7";
        Material owned;
        Mesh ownedMesh;
        Camera cameraRef;
        /// <summary>
        /// These are the local vertex positions of the copied mesh, kept so that each resize can
        /// recompute the UVs.
        /// </summary>
        Vector3[] corners;
        /// <summary>
        /// The four slots match the quad's four vertices, and the array is reused on every resize.
        /// </summary>
        readonly Vector2[] mappedUV = new Vector2[4];
        /// <summary>
        /// This starts at zero, so the first LateUpdate with a nonzero required size is not
        /// skipped.
        /// </summary>
        Vector2 lastExtent;
        public static void Create(Transform parent, Camera camera = null) {
            Texture2D image = Resources.Load<Texture2D>(
                "ApprovedRidge/background");
            // A failed load or any other image size throws before any object is created.
            if (!image || image.width != 1918 || image.height != 820)
                throw new System.InvalidOperationException(
                    "Approved Ridge background is missing or resized.");
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "Approved Ridge / clean registered background";
            go.transform.SetParent(parent, false);
            // Destroy is deferred to the end of the frame, so the collider is disabled first to
            // keep it out of physics in the meantime.
            Collider c = go.GetComponent<Collider>();
            c.enabled = false;
            Object.Destroy(c);
            // The quad starts as the registered plate plus a small margin;
            // LateUpdate widens it to cover the active orthographic frustum.
            Vector3 cameraDirection = new Vector3(0f, -10f, 46f).normalized;
            // The quad sits 95 units from the composition camera position along the normalized (0,
            // -10, 46) direction and faces along it.
            go.transform.SetPositionAndRotation(
                MM2TurquoiseComposition.CameraPosition + cameraDirection * 95f,
                Quaternion.LookRotation(cameraDirection));
            float verticalSpan = MM2ApprovedRidge.Data.viewHeight;
            go.transform.localScale = new Vector3(
                MM2ApprovedRidge.Data.imageSpan + 0.3f,
                verticalSpan + 6f, 1f);
            MM2ApprovedRidgeBackdrop b =
                go.AddComponent<MM2ApprovedRidgeBackdrop>();
            Shader sh = Shader.Find("Moonmail2/Approved Ridge Background");
            if (!sh) throw new System.InvalidOperationException(
                "Approved Ridge background shader missing.");
            b.owned = new Material(sh) {
                name = "Approved Ridge / clean background"
            };
            b.owned.SetTexture("_MainTex", image);
            MeshFilter filter = go.GetComponent<MeshFilter>();
            b.ownedMesh = Object.Instantiate(filter.sharedMesh);
            b.ownedMesh.name = "Approved Ridge / exact plate with bounded camera-pan margin";
            Vector3[] vertices = b.ownedMesh.vertices;
            Vector2[] mapped = new Vector2[vertices.Length];
            // The u value is scaled by the quad width over imageSpan, so the image spans exactly
            // imageSpan world units. For example, if imageSpan were 10, the right edge would get u
            // = 0.5 + 0.5 × 10.3 / 10 = 1.015.
            for (int i = 0; i < mapped.Length; i++)
                mapped[i] = new Vector2(
                    0.5f + vertices[i].x * (
                            MM2ApprovedRidge.Data.imageSpan + 0.3f) /
                        MM2ApprovedRidge.Data.imageSpan,
                    0.5f + vertices[i].y * (verticalSpan + 6f) / verticalSpan);
            b.ownedMesh.uv = mapped;
            // The UV edits go to the copy, so the built-in quad mesh shared by other primitives is
            // left unchanged.
            filter.sharedMesh = b.ownedMesh;
            b.corners = vertices;
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = b.owned;
            r.shadowCastingMode = ShadowCastingMode.Off;
            // With no camera, LateUpdate returns early and the quad keeps its initial size.
            b.cameraRef = camera;
        }
        void LateUpdate() {
            if (!cameraRef || !ownedMesh) return;
            var reg = MM2ApprovedRidge.Data;
            // Grow the quad to cover the camera frustum plus the camera's
            // vertical offset from its home position.
            Vector3 cameraHome = MM2TurquoiseComposition.CameraPosition;
            Vector3 cameraUp = MM2TurquoiseComposition.CameraUp;
            // The camera's displacement is projected onto CameraUp, and its absolute value is used
            // later, so panning up or down both make the quad taller.
            float verticalOffset = Vector3.Dot(
                cameraRef.transform.position - cameraHome, cameraUp);
            // For example, orthographicSize 5 and aspect 16/9 give 17.78 + 0.3 = 18.08 units,
            // unless the plate is wider.
            float requiredWidth = Mathf.Max(reg.imageSpan + 0.3f,
                2f * cameraRef.orthographicSize * cameraRef.aspect + 0.3f);
            // For example, size 5 with an offset of 1 gives 2 × 6 + 0.3 = 12.3 units, compared
            // against viewHeight + 6.
            float requiredHeight = Mathf.Max(reg.viewHeight + 6f,
                2f * (cameraRef.orthographicSize +
                    Mathf.Abs(verticalOffset)) + 0.3f);
            // When both sizes are within 0.001 of the last applied size, the scale and UVs are not
            // rewritten.
            if (Mathf.Abs(requiredWidth - lastExtent.x) < 0.001f &&
                Mathf.Abs(requiredHeight - lastExtent.y) < 0.001f) return;
            lastExtent = new Vector2(requiredWidth, requiredHeight);
            transform.localScale = new Vector3(requiredWidth,
                requiredHeight, 1f);
            // This uses the same mapping as Create, but with the live width and height.
            for (int i = 0; i < corners.Length; i++)
                mappedUV[i] = new Vector2(
                    0.5f + corners[i].x * requiredWidth / reg.imageSpan,
                    0.5f + corners[i].y * requiredHeight / reg.viewHeight);
            ownedMesh.uv = mappedUV;
        }
        void OnDestroy() {
            // Only the copied mesh and the created material are destroyed, never the built-in quad
            // mesh or the shader.
            if (owned) Object.Destroy(owned);
            if (ownedMesh) Object.Destroy(ownedMesh);
        }
    }
}
