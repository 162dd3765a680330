using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
    /// <summary>
    /// Left-right flip of what one camera renders, so the local team can sit on the player's
    /// preferred hand. One per camera, reused across duels; the camera's transform and settings
    /// are never touched. The flip lives in the projection matrix, so WorldToScreenPoint and
    /// ScreenPointToRay follow it; screen directions go through MM2Duel.ViewDirection, and IMGUI
    /// is not mirrored.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MM2OnlineView : MonoBehaviour
    {
        private static readonly Matrix4x4 Flip = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
        private Camera view;
        private bool mirrored, applied, subscribed, culling;

        /// <summary>The requested state; it changes at once on SetMirrored.</summary>
        public bool Mirrored { get { return mirrored; } }

        /// <summary>The view for this camera, added on first use; null for no camera.</summary>
        public static MM2OnlineView Bind(Camera camera)
        {
            if (camera == null) return null;
            MM2OnlineView bound = camera.GetComponent<MM2OnlineView>();
            if (bound == null) bound = camera.gameObject.AddComponent<MM2OnlineView>();
            bound.view = camera;
            return bound;
        }

        /// <summary>
        /// Side 0 starts on the left and side 1 on the right. A right-handed player's team plays
        /// from the right, so side 0 is mirrored for right hands and side 1 for left hands; any
        /// other side (-1 in solo) is never mirrored.
        /// </summary>
        public static bool ShouldMirror(int side, bool rightHanded)
        {
            return side == 0 ? rightHanded : side == 1 && !rightHanded;
        }

        public void SetMirrored(bool value)
        {
            mirrored = value;
            Apply();
        }

        private void OnEnable()
        {
            if (!subscribed)
            {
                RenderPipelineManager.beginCameraRendering += BeginCamera;
                RenderPipelineManager.endCameraRendering += EndCamera;
                subscribed = true;
            }
            Apply();
        }

        private void OnDisable()
        {
            if (subscribed)
            {
                RenderPipelineManager.beginCameraRendering -= BeginCamera;
                RenderPipelineManager.endCameraRendering -= EndCamera;
                subscribed = false;
            }
            if (culling) { GL.invertCulling = false; culling = false; }
            Restore();
        }

        // The scene rewrites orthographicSize and aspect at runtime, and a custom projection
        // stops Unity from following them, so the flip is re-derived every frame.
        private void LateUpdate() { Apply(); }

        private void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            if (camera != view || view == null) return;
            Apply();
            // A mirrored projection reverses triangle winding.
            if (applied) { GL.invertCulling = true; culling = true; }
        }

        private void EndCamera(ScriptableRenderContext context, Camera camera)
        {
            if (camera != view || !culling) return;
            GL.invertCulling = false; culling = false;
        }

        private void Apply()
        {
            if (view == null) view = GetComponent<Camera>();
            if (view == null) return;
            if (!mirrored || !isActiveAndEnabled) { Restore(); return; }
            view.ResetProjectionMatrix();
            view.projectionMatrix = Flip * view.projectionMatrix;
            applied = true;
        }

        // Only a projection this component set is reset.
        private void Restore()
        {
            if (!applied) return;
            applied = false;
            if (view != null) view.ResetProjectionMatrix();
        }
    }
}
