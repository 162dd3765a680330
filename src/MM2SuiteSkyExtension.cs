/*
 * Builds and keeps a camera-fitted quad that draws a sky fill above the top edge of the arena's
 * authored art. Attach creates a child object that owns its own material and dynamic mesh, copies
 * frame values and exposure into the material, and fits the quad once straight away. After that,
 * LateUpdate refits it every frame. Fit uses ViewNeedsSky to switch the renderer on or off and
 * RequiredLaneRect to work out the lane-space rectangle, and it rebuilds the mesh only when that
 * rectangle changes. The owned mesh and material are destroyed along with the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Moonmail2;

namespace Moonmail2 {
/// <summary>
/// Runtime-only upward view extension for the Blacksite suite.
/// </summary>
[DisallowMultipleComponent] [DefaultExecutionOrder(220)]
public sealed class MM2SuiteSkyExtension : MonoBehaviour {
	/// <summary>
	/// Attach throws InvalidOperationException when Shader.Find cannot locate a shader with this
	/// name.
	/// </summary>
	public const string ShaderName = "Moonmail2/Arena Suite Sky Extension";
	/// <summary>
	/// All four quad corners are passed to data.Project at this depth.
	/// </summary>
	public const float SkyZ = 35.5f;
	/// <summary>
	/// The quad's bottom edge sits this far below data.ImageTopY, so it extends under the art's top
	/// edge.
	/// </summary>
	public const float SeamOverlap = 0.25f;
	/// <summary>
	/// Padding added outside both world-width edges and above the top of the view.
	/// </summary>
	public const float Margin = 0.5f;
	/// <summary>
	/// Added to the orthographic size only for the visibility test, so the sky turns on slightly
	/// before the view actually passes the art top.
	/// </summary>
	public const float NudgeAllowance = 0.1f;

	/// <summary>
	/// These fields are set only by Attach; if the component is added any other way, mesh and data
	/// stay null and Fit returns false without drawing.
	/// </summary>
	MM2ArenaSuiteData.Registration data;
	Camera viewCamera;
	Mesh mesh;
	Material material;
	MeshRenderer meshRenderer;

	public Material SkyMaterial { get { return material; } }
	public Renderer SkyRenderer { get { return meshRenderer; } }
	/// <summary>
	/// Rectangle used by the last rebuild, packed as (left, bottom, right, top); Fit compares each
	/// new rectangle against it to skip unchanged frames.
	/// </summary>
	public Vector4 LaneRect { get; private set; }
	public int Rebuilds { get; private set; }
	public bool Visible { get { return meshRenderer != null && meshRenderer.enabled; } }

	public static MM2SuiteSkyExtension Attach(Transform parent,
		MM2ArenaSuiteData.Registration data, string arenaId, Texture lowFrequencyScene,
		Material background, Camera camera) {
		// The exception names the first null argument; camera may be null, in which case Fit keeps
		// the renderer hidden.
		if (parent == null || data == null)
			throw new ArgumentNullException(parent == null ? "parent" : "data");
		var sh = Shader.Find(ShaderName);
		if (!sh) throw new InvalidOperationException(
			"Suite sky shader unavailable (Resources/ArenaSuite/ArenaSuiteSky.shader)");
		var go = new GameObject("Sky extension above approved art (non-playable)");
		go.transform.SetParent(parent, false);
		var owner = go.AddComponent<MM2SuiteSkyExtension>();
		owner.data = data; owner.viewCamera = camera;
		// The material is a per-instance copy owned by this component and is released in
		// OnDestroy.
		owner.material = new Material(sh){name = "Suite sky extension / " + arenaId};
		owner.material.SetTexture("_FillTex", lowFrequencyScene);
		owner.material.SetVector("_Frame",
			new Vector4(data.ArtSpan, data.viewHeight, data.upY, data.upZ));
		// Exposure is copied only when the background material exposes that property; otherwise
		// the shader's own value stays.
		if (background != null && background.HasProperty("_Exposure"))
			owner.material.SetFloat("_Exposure", background.GetFloat("_Exposure"));
		MM2ArenaSuiteBlacksitePalette.Apply(owner.material, arenaId);
		// MarkDynamic because the vertices are rewritten whenever the view moves.
		owner.mesh = new Mesh{name = "Suite sky extension"}; owner.mesh.MarkDynamic();
		go.AddComponent<MeshFilter>().sharedMesh = owner.mesh;
		owner.meshRenderer = go.AddComponent<MeshRenderer>();
		owner.meshRenderer.sharedMaterial = owner.material;
		owner.meshRenderer.shadowCastingMode =
			UnityEngine.Rendering.ShadowCastingMode.Off;
		owner.meshRenderer.receiveShadows = false;
		owner.meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
		owner.meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
		// Forced fit, so the quad is built immediately if the sky is visible, even though LaneRect
		// has not been set yet.
		owner.Fit(true);
		return owner;
	}

	/// <summary>
	/// Gameplay-lane footprint of the visible part above the art seam.
	/// </summary>
	public static Vector4 RequiredLaneRect(MM2ArenaSuiteData.Registration data,
			Vector3 cameraPosition, Vector3 cameraUp, Vector3 cameraRight,
			float orthographicSize, float aspect) {
		// cameraUp.y is clamped so the divisions never hit zero. Example: up (0,1,0), camera y 10,
		// size 5, aspect 16/9 gives top 10, margin 5.35, horizontalMargin about 9.51, and
		// visibleTop at least 15.85.
		float cosine = Mathf.Max(0.0001f, cameraUp.y);
		float margin = (orthographicSize * 1.03f) + 0.2f;
		float horizontalMargin = margin * Mathf.Max(0.1f, aspect);
		float top = Vector3.Dot(cameraPosition, cameraUp) / cosine;
		float centreX = Vector3.Dot(cameraPosition, cameraRight);
		// The bottom is pinned to the seam, and the top is never below it, so the rectangle never
		// inverts.
		float visibleBottom = data.ImageTopY - SeamOverlap;
		float visibleTop = Mathf.Max(visibleBottom,
			top + (margin / cosine) + Margin);
		// The x range always covers at least [-Margin, WorldWidth + Margin], widened to the
		// camera's horizontal span plus Margin.
		return new Vector4(Mathf.Min(-Margin, centreX - horizontalMargin - Margin),
			visibleBottom,
			Mathf.Max(data.WorldWidth + Margin, centreX + horizontalMargin + Margin),
			visibleTop);
	}

	/// <summary>True iff pixels above the authored top are geometrically visible.</summary>
	public static bool ViewNeedsSky(MM2ArenaSuiteData.Registration data, Vector3 cameraPosition,
			Vector3 cameraUp, float orthographicSize) {
		// The top of the view is estimated as the centre height plus the half-height, both divided
		// by up.y. Example: camera y 10, size 5, upright gives 15, which must exceed ImageTopY by
		// more than 0.0001.
		float cosine = Mathf.Max(0.0001f, cameraUp.y);
		return (Vector3.Dot(cameraPosition, cameraUp) / cosine)
			+ (orthographicSize / cosine) > data.ImageTopY + 0.0001f;
	}

	/// <summary>
	/// Refits after the camera has moved this frame; DefaultExecutionOrder(220) runs it after
	/// scripts with a lower order.
	/// </summary>
	void LateUpdate() { Fit(false); }

	public bool Fit(bool force) {
		if (mesh == null || data == null) return false;
		// The visibility maths relies on orthographicSize, so a missing or perspective camera
		// simply hides the sky.
		if (viewCamera == null || !viewCamera.orthographic) {
			if (meshRenderer.enabled) meshRenderer.enabled = false;
			return false;
		}
		Transform t = viewCamera.transform;
		bool visible = ViewNeedsSky(data, t.position, t.up,
			viewCamera.orthographicSize + NudgeAllowance);
		// enabled is written only when it differs, to avoid redundant renderer changes.
		if (meshRenderer.enabled != visible) meshRenderer.enabled = visible;
		if (!visible) return false;
		Vector4 rect = RequiredLaneRect(data, t.position, t.up, t.right,
			viewCamera.orthographicSize, viewCamera.aspect);
		// A squared change below 1e-8 counts as unchanged, and false means no rebuild happened.
		if (!force && (rect - LaneRect).sqrMagnitude < 0.00000001f) return false;
		LaneRect = rect; Rebuilds++;
		float left = rect.x, bottom = rect.y, right = rect.z, top = rect.w;
		mesh.Clear();
		// Corners go bottom-left, top-left, top-right, bottom-right; the triangles 0,1,2 and 0,2,3
		// cover the quad, and the UVs come from the same lane coordinates so the fill texture
		// lines up.
		mesh.SetVertices(new List<Vector3>{
			data.Project(left, bottom, SkyZ), data.Project(left, top, SkyZ),
			data.Project(right, top, SkyZ), data.Project(right, bottom, SkyZ)});
		mesh.SetUVs(0, new List<Vector2>{
			data.BackdropUV(left, bottom), data.BackdropUV(left, top),
			data.BackdropUV(right, top), data.BackdropUV(right, bottom)});
		mesh.SetNormals(new List<Vector3>{Vector3.back, Vector3.back, Vector3.back, Vector3.back});
		mesh.SetTriangles(new List<int>{0,1,2, 0,2,3}, 0);
		// Bounds are recalculated so culling uses the new extents.
		mesh.RecalculateBounds();
		return true;
	}

	void OnDestroy() {
		// Destroy is used in play mode and DestroyImmediate in edit mode, where deferred
		// destruction is not available.
		if (mesh) { if (Application.isPlaying) Destroy(mesh); else DestroyImmediate(mesh); }
		if (material) { if (Application.isPlaying) Destroy(material); else DestroyImmediate(material); }
	}
}
}
