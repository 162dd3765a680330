/*
 * Draws depth-shifted copies of registered carrier renderers so that, for the scene's orthographic
 * camera, they render in front of all terrain. Register creates hidden MeshRenderer copies. Before
 * that camera renders, BeginCamera measures the nearest terrain depth and the farthest carrier
 * depth along the view direction, then moves each copy toward the camera by the difference plus
 * Clearance. It mirrors each copy's transform chain, mesh, materials and property blocks, and
 * hides its source or makes it shadows-only. EndCamera, OnDisable and OnDestroy undo this through
 * Restore. The static lists are scratch buffers shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Moonmail2
{
	[DisallowMultipleComponent]
	sealed class MM2VisibilityPlane : MonoBehaviour
	{
		sealed class Copy
		{
			public Renderer source;
			public MeshRenderer renderer;
			public Mesh baked;
			public Transform[] sourceFrames;
			public Transform[] frames;
			public ShadowCastingMode shadows;
			public bool replaced;
		}

		const float Clearance = 0.05f;

		List<Copy> copies = new List<Copy>();
		MaterialPropertyBlock properties;
		MM2Scene scene;
		static readonly List<Transform> frameSources = new List<Transform>(16);
		static readonly List<Renderer> terrainRenderers = new List<Renderer>(32);
		static readonly List<Material> sourceMaterials = new List<Material>(8);

		public void Initialize(MM2Scene value)
		{
			properties = new MaterialPropertyBlock();
			scene = value;
		}

		public void Register(GameObject root)
		{
			Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
			for (int i = 0; i < renderers.Length; i++)
			{
				Renderer source = renderers[i];
				if (!(source is MeshRenderer) && !(source is SkinnedMeshRenderer)) continue;
				// Skips sources that are already registered and renderers that are themselves
				// copies.
				if (copies.Exists(c => c.source == source || c.renderer == source)) continue;

				SkinnedMeshRenderer skinned = source as SkinnedMeshRenderer;
				MeshFilter filter = source.GetComponent<MeshFilter>();
				if (skinned == null && (filter == null || filter.sharedMesh == null)) continue;

				Copy copy = new Copy { source = source };
				GameObject carrier = new GameObject("Carrier depth copy");
				carrier.layer = source.gameObject.layer;
				// Skinned sources get their own mesh, re-baked each frame. Static sources share
				// the source's mesh.
				if (skinned != null) copy.baked = new Mesh { name = "Carrier posed depth mesh" };
				MeshFilter copyFilter = carrier.AddComponent<MeshFilter>();
				copyFilter.sharedMesh = skinned != null ? copy.baked : filter.sharedMesh;
				copy.renderer = carrier.AddComponent<MeshRenderer>();
				copy.renderer.sharedMaterials = source.sharedMaterials;
				copy.renderer.shadowCastingMode = ShadowCastingMode.Off;
				copy.renderer.enabled = false;
				copies.Add(copy);
			}
		}

		/// <summary>
		/// Keeps a chain of empty transforms that mirrors the source's ancestors from the root down
		/// and copies their local position, rotation and scale every call. This makes the copy's
		/// world transform match the source's, including inherited scale. The chain is rebuilt when
		/// its length changes, when any ancestor differs or when a frame has been destroyed.
		/// </summary>
		static void RefreshFrames(Copy copy)
		{
			var sourceFrames = frameSources;
			sourceFrames.Clear();
			for (Transform frame = copy.source.transform; frame != null; frame = frame.parent) sourceFrames.Add(frame);
			sourceFrames.Reverse();
			bool rebuild = copy.frames == null || copy.frames.Length != sourceFrames.Count;
			if (!rebuild)
			{
				for (int i = 0; i < sourceFrames.Count; i++)
				{
					if (copy.sourceFrames[i] != sourceFrames[i] || copy.frames[i] == null)
					{
						rebuild = true;
						break;
					}
				}
			}
			if (rebuild)
			{
				// Detached first so that destroying the old chain root does not destroy the
				// renderer with it.
				copy.renderer.transform.SetParent(null, false);
				if (copy.frames != null && copy.frames.Length > 0 && copy.frames[0] != null)
					UnityEngine.Object.Destroy(copy.frames[0].gameObject);
				copy.sourceFrames = sourceFrames.ToArray();
				copy.frames = new Transform[sourceFrames.Count];
				for (int i = 0; i < sourceFrames.Count; i++)
				{
					Transform frame = new GameObject("Carrier depth frame").transform;
					frame.SetParent(i == 0 ? null : copy.frames[i - 1], false);
					// New objects start in the active scene, so the chain root is moved into the
					// source's scene.
					if (i == 0) SceneManager.MoveGameObjectToScene(frame.gameObject, copy.source.gameObject.scene);
					copy.frames[i] = frame;
				}
				copy.renderer.transform.SetParent(copy.frames[copy.frames.Length - 1], false);
			}
			for (int i = 0; i < sourceFrames.Count; i++)
			{
				copy.frames[i].localPosition = sourceFrames[i].localPosition;
				copy.frames[i].localRotation = sourceFrames[i].localRotation;
				copy.frames[i].localScale = sourceFrames[i].localScale;
			}
		}

		static void Release(Copy copy)
		{
			if (copy.baked != null) Destroy(copy.baked);
			// Destroying the chain root also takes the renderer parented under it. Without a
			// chain, the renderer's own object is destroyed.
			if (copy.frames != null && copy.frames.Length > 0 && copy.frames[0] != null)
				Destroy(copy.frames[0].gameObject);
			else if (copy.renderer != null) Destroy(copy.renderer.gameObject);
		}

		/// <summary>
		/// Half the box's thickness along forward: the extents projected onto that direction. For
		/// example, extents (1,2,3) with forward (0,0,1) give 3.
		/// </summary>
		static float HalfDepth(Bounds bounds, Vector3 forward)
		{
			Vector3 extents = bounds.extents;
			return Mathf.Abs(forward.x) * extents.x + Mathf.Abs(forward.y) * extents.y + Mathf.Abs(forward.z) * extents.z;
		}

		static bool Visible(Renderer source, Camera camera)
		{
			return source != null && source.enabled && source.gameObject.activeInHierarchy &&
				!source.forceRenderingOff && source.shadowCastingMode != ShadowCastingMode.ShadowsOnly &&
				((camera.cullingMask >> source.gameObject.layer) & 1) != 0;
		}

		void BeginCamera(ScriptableRenderContext context, Camera camera)
		{
			if (scene == null || camera != scene.SceneCamera || !camera.orthographic || scene.Terrain == null) return;
			// Runs first because Visible treats shadows-only or force-hidden sources as invisible,
			// so any leftover replacement state would distort the measurements.
			Restore();
			try
			{
				Vector3 forward = camera.transform.forward;
				Vector3 eye = camera.transform.position;
				float closest = float.PositiveInfinity;
				float farthest = float.NegativeInfinity;
				terrainRenderers.Clear();
				scene.Terrain.GetComponentsInChildren(terrainRenderers);
				foreach (Renderer source in terrainRenderers)
				{
					if (!Visible(source, camera)) continue;
					closest = Mathf.Min(closest, Vector3.Dot(source.bounds.center - eye, forward) - HalfDepth(source.bounds, forward));
				}
				// Walks backwards so that entries whose source was destroyed can be released and
				// removed during the loop.
				for (int i = copies.Count - 1; i >= 0; i--)
				{
					Copy copy = copies[i];
					if (copy.source == null)
					{
						Release(copy);
						copies.RemoveAt(i);
						continue;
					}
					if (!Visible(copy.source, camera)) continue;
					farthest = Mathf.Max(farthest, Vector3.Dot(copy.source.bounds.center - eye, forward) + HalfDepth(copy.source.bounds, forward));
				}
				// With no visible terrain or no visible carrier, nothing is drawn, and the earlier
				// Restore leaves every source as it was.
				if (float.IsInfinity(closest) || float.IsInfinity(farthest)) return;
				// Moves the carriers' far side just in front of the nearest terrain. For example,
				// terrain nearest at 10 and carriers farthest at 14 give a shift of 4.05 toward
				// the camera, so the carriers' back face ends at 9.95.
				Vector3 shift = -forward * Mathf.Max(0f, farthest - closest + Clearance);
				foreach (Copy copy in copies)
				{
					Renderer source = copy.source;
					if (!Visible(source, camera)) continue;
					Bounds sourceBounds = source.bounds;
					if (Vector3.Dot(sourceBounds.center + shift - eye, forward) - HalfDepth(sourceBounds, forward) <=
						camera.nearClipPlane + Clearance)
					{
						// The catch below restores every source and logs this, so the whole pass
						// is skipped for this frame.
						throw new InvalidOperationException("Carrier cutaway plane would cross the near clip plane");
					}
					RefreshFrames(copy);
					SkinnedMeshRenderer skinned = source as SkinnedMeshRenderer;
					if (skinned != null) skinned.BakeMesh(copy.baked, false);
					else copy.renderer.GetComponent<MeshFilter>().sharedMesh =
						source.GetComponent<MeshFilter>().sharedMesh;
					// The renderer sits under the frame that mirrors the source itself, so the
					// world shift is turned into that frame's local space, scale included.
					copy.renderer.transform.localPosition = source.transform.InverseTransformVector(shift);
					copy.renderer.gameObject.layer = source.gameObject.layer;
					sourceMaterials.Clear();
					source.GetSharedMaterials(sourceMaterials);
					copy.renderer.SetSharedMaterials(sourceMaterials);
					copy.renderer.receiveShadows = source.receiveShadows;
					copy.renderer.lightProbeUsage = source.lightProbeUsage;
					copy.renderer.reflectionProbeUsage = source.reflectionProbeUsage;
					copy.renderer.probeAnchor = source.probeAnchor != null ? source.probeAnchor : source.transform;
					copy.renderer.renderingLayerMask = source.renderingLayerMask;
					properties.Clear();
					source.GetPropertyBlock(properties);
					copy.renderer.SetPropertyBlock(properties);
					for (int slot = 0; slot < sourceMaterials.Count; slot++)
					{
						properties.Clear();
						source.GetPropertyBlock(properties, slot);
						// An empty block is passed as null to clear that slot's block.
						copy.renderer.SetPropertyBlock(properties.isEmpty ? null : properties, slot);
					}
					copy.shadows = source.shadowCastingMode;
					copy.replaced = true;
					// A source that casts shadows stays as a shadows-only caster, so its shadows
					// survive while the copy, which casts none, draws the colour. A source without
					// shadows is hidden entirely.
					if (copy.shadows == ShadowCastingMode.Off)
					{
						source.forceRenderingOff = true;
					}
					else source.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
					copy.renderer.enabled = true;
				}
			}
			catch (Exception exception)
			{
				Restore();
				Debug.LogException(exception, this);
			}
		}

		void EndCamera(ScriptableRenderContext context, Camera camera)
		{
			if (scene != null && camera == scene.SceneCamera) Restore();
		}

		void Restore()
		{
			foreach (Copy copy in copies)
			{
				if (copy.renderer != null) copy.renderer.enabled = false;
				if (copy.replaced && copy.source != null)
				{
					copy.source.shadowCastingMode = copy.shadows;
					copy.source.forceRenderingOff = false;
				}
				copy.replaced = false;
			}
		}

		void OnEnable()
		{
			RenderPipelineManager.beginCameraRendering += BeginCamera;
			RenderPipelineManager.endCameraRendering += EndCamera;
		}

		void OnDisable()
		{
			RenderPipelineManager.beginCameraRendering -= BeginCamera;
			RenderPipelineManager.endCameraRendering -= EndCamera;
			// Unsubscribes before restoring, so no later camera callback can replace the sources
			// again.
			Restore();
		}

		void OnDestroy()
		{
			Restore();
			foreach (Copy copy in copies) Release(copy);
			copies.Clear();
		}
	}
}
