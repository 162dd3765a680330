using UnityEngine;

namespace Moonmail2
{
	/// <summary>
	/// LateUpdate runs after scripts with a lower execution order, including default-order ones.
	/// </summary>
	[DefaultExecutionOrder(210)]
	sealed class MM2Backdrop : MonoBehaviour
	{
		public Camera cameraRef;
		public bool widePlate;
		public Vector4 contentRect = new Vector4(0f, 0f, 1f, 1f);
		/// <summary>
		/// Texture size of the padded arenas; their padding only applies at exactly this size.
		/// </summary>
		public const int PaddedWidth = 3968, PaddedHeight = 2232;

		void LateUpdate() { Refresh(); }

		// (top,bottom,left,right) paintable borders of the padded arenas; false for
		// every other arena.
		public static bool TryPadding(string arena, out int top, out int bottom, out int left, out int right)
		{
			top = bottom = left = right = 0;
			switch (arena)
			{
				case "lunar-bauhaus-v2": top = 334; bottom = 258; left = 66; right = 66; return true;
				case "lunar-brutalist-v2": top = 310; bottom = 282; left = 66; right = 66; return true;
				case "lunar-purple": top = 347; bottom = 245; left = 66; right = 66; return true;
				default: return false;
			}
		}

		// Paintable region of the texture in UV space. Polar and Glass carry their own
		// borders; unknown arenas or sizes use the whole texture.
		public static Vector4 ContentRect(string arena, int width, int height)
		{
			if (arena == "lunar-polar" && width == 4000 && height == 2250)
				return PaintedRect(width, height, 305, 305, 82, 82);
			if (arena == "lunar-glass" && width == PaddedWidth && height == PaddedHeight)
				return PaintedRect(width, height, 295, 295, 69, 69);
			int t, b, l, r;
			if (width != PaddedWidth || height != PaddedHeight || !TryPadding(arena, out t, out b, out l, out r))
				return new Vector4(0f, 0f, 1f, 1f);
			return PaintedRect(width, height, t, b, l, r);
		}

		// Border px / image dims, each side inset by half a texel.
		static Vector4 PaintedRect(int width, int height, int t, int b, int l, int r)
		{
			// Each border is inset by half a texel. With left 66 and width 3968, x starts at 66.5
			// / 3968 ≈ 0.0168.
			float ix = 0.5f / width, iy = 0.5f / height;
			return new Vector4((float)l / width + ix, (float)b / height + iy,
				1f - (float)r / width - ix, 1f - (float)t / height - iy);
		}

		// Maps a point of the quad's unit square into content UV space.
		public static Vector2 ContentUV(Vector4 rect, Vector2 unit)
		{
			return new Vector2(Mathf.Lerp(rect.x, rect.z, unit.x), Mathf.Lerp(rect.y, rect.w, unit.y));
		}

		// Gives this quad its own mesh copy whose UVs span only the paintable rect.
		public void ApplyContentUV()
		{
			var filter = GetComponent<MeshFilter>();
			if (!filter || !filter.sharedMesh) return;
			// A copy is edited so the shared mesh asset is left as it is; every call makes a new
			// mesh.
			var copy = Instantiate(filter.sharedMesh);
			copy.name = "Backdrop content-rect quad";
			var verts = copy.vertices;
			var uvs = new Vector2[verts.Length];
			for (int i = 0; i < verts.Length; i++)
				uvs[i] = ContentUV(contentRect, new Vector2(verts[i].x + 0.5f, verts[i].y + 0.5f));
			copy.uv = uvs;
			filter.sharedMesh = copy;
		}

		// Smallest factor (at least 1) that, scaling about `pivot`, makes the plate span
		// `centre` +/- `half` cover the view half-extent `viewHalf` with 1% margin.
		public static float CoverStretch(float centre, float half, float viewHalf, float pivot)
		{
			float overlap = centre + half - pivot;
			float gap = pivot - (centre - half);
			// Clamping to 0.01 keeps a zero or negative span from dividing. With centre 0, half 5,
			// viewHalf 10 and pivot -2: overlap 7, gap 3, factor max(1.73, 2.7) = 2.7.
			float factor = Mathf.Max((viewHalf * 1.01f - pivot) / Mathf.Max(0.01f, overlap),
				(viewHalf * 1.01f + pivot) / Mathf.Max(0.01f, gap));
			return Mathf.Max(1f, factor);
		}

		public bool CoversViewport()
		{
			if (!cameraRef) return false;
			for (int y = 0; y <= 1; y++)
			{
				for (int x = 0; x <= 1; x++)
				{
					// Depth 95 is where Refresh places the plate; corners must fall within the
					// plate's unit square.
					Vector3 p = transform.InverseTransformPoint(cameraRef.ViewportToWorldPoint(new Vector3(x, y, 95f)));
					if (Mathf.Abs(p.x) > 0.5001f || Mathf.Abs(p.y) > 0.5001f) return false;
				}
			}
			return true;
		}

		public void Refresh()
		{
			if (!cameraRef) return;
			// The plate sits 95 units ahead of the camera and faces along it.
			transform.position = cameraRef.transform.position + cameraRef.transform.forward * 95f;
			transform.rotation = cameraRef.transform.rotation;
			float orthoSize = MM2TurquoiseComposition.RestSize, aspect = MM2TurquoiseComposition.WorldAspect;
			if (widePlate)
			{
				transform.localScale = MM2TurquoiseComposition.WideBackdropScale(orthoSize, aspect);
			}
			else
			{
				// 16:9 plate with a small overscan.
				float plateWidth = 2f * orthoSize * aspect * 1.035f;
				transform.localScale = new Vector3(plateWidth, plateWidth * 9f / 16f, 1f);
			}

			// Crop: map the paintable region to full coverage, then stretch uniformly
			// until it covers the viewport.
			Vector3 full = transform.localScale;
			{
				float centreX = ((contentRect.x + contentRect.z) * 0.5f - 0.5f) * full.x;
				float centreY = ((contentRect.y + contentRect.w) * 0.5f - 0.5f) * full.y;
				full.x *= contentRect.z - contentRect.x;
				full.y *= contentRect.w - contentRect.y;
				// The half-height is never less than orthoSize, even for a small orthographic
				// size.
				float viewHalfHeight = Mathf.Max(cameraRef.orthographic ? cameraRef.orthographicSize : orthoSize,
					orthoSize);
				float cropStretchX = CoverStretch(centreX, full.x * 0.5f, viewHalfHeight * cameraRef.aspect, 0f);
				// Vertical scaling is anchored below the viewport centre.
				float pivotY = -0.39f * orthoSize;
				float cropStretchY = CoverStretch(centreY, full.y * 0.5f, viewHalfHeight, pivotY);
				float factor = Mathf.Max(cropStretchX, cropStretchY);
				full.x *= factor;
				centreX *= factor;
				full.y *= factor;
				// Y scales about pivotY; X pivots at 0, so centreX is scaled directly.
				centreY = pivotY + (centreY - pivotY) * factor;
				transform.localScale = full;
				transform.position += cameraRef.transform.right * centreX + cameraRef.transform.up * centreY;
			}
		}
	}
}
