/*
 * Runs an opt-in spawn check when the game is launched with a flag. It simulates a screen and safe
 * area, then starts a 2v2 match for each arena cell. It checks that carriers are grounded, on
 * screen, unmoved while aiming and back in place after a rematch, and it checks the movement
 * arrows against the safe area. Unless controls-only or captures-only mode is set, it searches
 * traced shots for a direct hit, fires it and compares the real impact with the trace. Rows are
 * rewritten as JSON after every cell, and any failed check ends the run through Finish, which
 * restores the overridden settings. MM2TeamGroundLight is separate pure math that lays out, clips
 * and shades the team-colored quad drawn at a unit's foot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2 {
	/// <summary>
	/// Lives on a DontDestroyOnLoad object made by Attach; menu, duel and scene are looked up once
	/// the menu appears, and the saved fields hold settings that Finish puts back.
	/// </summary>
	public sealed class MM2SpawnProof66 : MonoBehaviour {
		private MM2Menu menu;
		private MM2Duel duel;
		private MM2Scene scene;
		private Report report = new();
		/// <summary>
		/// Output folder, set by Run before any Capture or Save writes into it.
		/// </summary>
		private string root;
		/// <summary>
		/// Requested framebuffer size; Capture throws when a screenshot differs from it.
		/// </summary>
		private int width;
		private int height;
		private float savedVolume;
		private bool savedRight;

		/// <summary>
		/// Returns the token after key in the launch arguments, or fallback when key is absent or
		/// is the last token; "--mm2-width 1920" yields "1920".
		/// </summary>
		private static string Arg(string key, string fallback = null) {
			var args = MM2LaunchArgs.All;
			var index = Array.IndexOf(args, key);
			return index < 0 || index + 1 >= args.Length ? fallback : args[index + 1];
		}

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
		private static void Attach() {
			// Without the flag nothing is created, so normal launches carry no proof component.
			if (!MM2LaunchArgs.Has("--mm2-spawn-proof66")) return;
			var o = new GameObject("Spawn66 opt-in proof");
			DontDestroyOnLoad(o);
			o.AddComponent<MM2SpawnProof66>();
		}

		/// <summary>
		/// Run goes through Guard so an exception, even one thrown by Need inside a nested wait, is
		/// caught and reported instead of silently ending the coroutine.
		/// </summary>
		private void Start() => StartCoroutine(Guard(Run()));
		/// <summary>
		/// Steps a stack of enumerators by hand: a yielded IEnumerator is pushed and run inline, a
		/// finished one is popped so its parent resumes, and any other value goes up to Unity.
		/// MoveNext sits in try because C# forbids yield inside a try that has a catch; the first
		/// exception is stored and Finish ends the run.
		/// </summary>
		private IEnumerator Guard(IEnumerator run) {
			var stack = new Stack<IEnumerator>();
			stack.Push(run);
			while (stack.Count > 0) {
				object current = null;
				bool moved = false;
				Exception error = null;
				try {
					moved = stack.Peek().MoveNext();
					if (moved) current = stack.Peek().Current;
				} catch (Exception e) {
					error = e;
				}
				if (error != null) {
					report.error = error.ToString();
					Finish();
					yield break;
				}
				if (!moved) stack.Pop();
				else if (current is IEnumerator nested) stack.Push(nested);
				else yield return current;
			}
		}

		/// <summary>
		/// Every check throws on failure, and Guard turns the message into report.error.
		/// </summary>
		private static void Need(bool ok, string s) { if (!ok) throw new Exception(s); }
		/// <summary>
		/// Polls once per frame against real time, so time scale does not stretch it, and throws if
		/// f is still false at the deadline.
		/// </summary>
		private IEnumerator Wait(Func<bool> f, float seconds) {
			float end = Time.realtimeSinceStartup + seconds;
			while (!f()) { Need(Time.realtimeSinceStartup < end, "Runtime wait timeout"); yield return null; }
		}
		private static IEnumerator Frames(int n) { for (int i = 0; i < n; i++) yield return null; }
		/// <summary>
		/// Only these cells get screenshots, and captures-only mode runs only these.
		/// </summary>
		private bool Representative(string cell) =>
			cell == "lunar-turquoise--standard" || cell == "lunar-turquoise--ridge" ||
			cell == "lunar-glass--barricades" || cell == "lunar-purple--matched-two-levels" ||
			cell == "lunar-bauhaus-v2--twin-bulwarks";

		private Vector3[] Positions() {
			var result = new Vector3[4];
			for (int i = 0; i < 4; i++) result[i] = duel.CarrierPosition(i);
			return result;
		}
		/// <summary>
		/// Counts occupied terrain cells; the count before and after a shot gives removedCells.
		/// </summary>
		private int Solid() {
			int n = 0;
			var model = duel.LayeredModel;
			for (int r = 0; r < model.Rows; r++)
				for (int c = 0; c < model.Columns; c++) if (model.Occupied(c, r)) n++;
			return n;
		}
		/// <summary>
		/// Waits for end of frame so the frame is fully rendered before capture; the texture is
		/// destroyed in finally even when the size check throws.
		/// </summary>
		private IEnumerator Capture(Row row, string suffix) {
			if (!Representative(row.cell)) yield break;
			yield return new WaitForEndOfFrame();
			var shot = ScreenCapture.CaptureScreenshotAsTexture();
			try {
				Need(shot.width == width && shot.height == height,
					"Framebuffer clamped: " + shot.width + "x" + shot.height);
				var name = row.cell + "-" + suffix + ".png";
				File.WriteAllBytes(Path.Combine(root, name), shot.EncodeToPNG());
				row.captures.Add(name);
			} finally { Destroy(shot); }
		}

		private IEnumerator Run() {
			root = Path.Combine(Arg("--mm2-capture-output", Application.persistentDataPath), "spawn-proof66");
			Directory.CreateDirectory(root);
			width = int.Parse(Arg("--mm2-width", "2622"));
			height = int.Parse(Arg("--mm2-height", "1206"));
			// Audio and handedness are saved before being overridden so Finish can restore them.
			savedVolume = AudioListener.volume;
			savedRight = MM2Handedness.RightHanded;
			AudioListener.volume = 0f;
			MM2Handedness.RightHanded = false;
			if (Application.platform != RuntimePlatform.IPhonePlayer) {
				// The default width gets its own safe rect and last argument 3; any other width
				// gets a full-width rect raised 20 pixels and argument 1, so 2048x1536 gives (0,
				// 20, 2048, 1516).
				float sourceScale = width == 2622 ? 1f : 0.5f;
				MM2TouchProfile.Simulate(width, height,
					width == 2622 ? new Rect(186, 63, 2250, 1143)
						: new Rect(0, 40f * sourceScale, width, height - 40f * sourceScale),
					width == 2622 ? 3f : 2f * sourceScale);
				MM2IPadFraming.OverrideForChecks(width != 2622);
				Screen.SetResolution(width, height, FullScreenMode.Windowed);
			}
			// Needs the menu to exist and three seconds of real time since startup, within 60
			// seconds; the assignment in the lambda stores the menu.
			yield return Wait(() => (menu = FindFirstObjectByType<MM2Menu>()) != null &&
				Time.realtimeSinceStartup > 3f, 60f);
			duel = menu.GetComponent<MM2Duel>(); scene = menu.GetComponent<MM2Scene>();
			report.platform = Application.platform.ToString();
			report.baselineControl = MM2TeammateSpacing66.BaselineControl;
			report.width = width; report.height = height;
			report.actualScreenSafeArea = Screen.safeArea;
			report.simulatedSafeArea = MM2TouchProfile.SafePixels;
			int index = 0;
			string only = Arg("--mm2-proof66-cell");
			var entries = new List<string>();
			bool controlsOnly = MM2LaunchArgs.Has("--mm2-controls-only66");
			// Controls-only mode queues each cell nine times with offsets 0 to 8 so every crew
			// rotation is tried; otherwise each cell appears once.
			foreach (var cell in MM2Spacing.Bank(MM2SpacingOption.Uniform30)) {
				for (int offset = 0; offset < (controlsOnly ? 9 : 1); offset++)
					entries.Add(cell + "|" + offset);
			}
			foreach (string entry in entries) {
				string cell = entry.Split('|')[0];
				// In controls-only mode the crew index is the offset; otherwise index keeps
				// counting across cells that are not skipped.
				if (controlsOnly) index = int.Parse(entry.Split('|')[1]);
				if (only != null && only != cell) continue;
				if (MM2LaunchArgs.Has("--mm2-captures-only66") && !Representative(cell)) continue;
				var row = new Row { cell = cell }; report.rows.Add(row);
				menu.OpenMain(); menu.OpenLocal();
				Need(MM2ArenaSuiteProof.TrySplit(cell, out var terrainId, out _, out var kind),
					"cell parse");
				var all = MM2Roster.Selectable;
				// Four consecutive roster entries modulo 9; index 7 gives entries 7, 8, 0 and 1,
				// seated 0-1 against 2-3.
				var crew = new[] {
					all[index % 9], all[(index + 1) % 9], all[(index + 2) % 9], all[(index + 3) % 9]};
				index += 1;
				Need(menu.StartCrewMatch(new[] { crew[0], crew[1] }, new[] { crew[2], crew[3] },
					terrainId, kind), "start refused");
				yield return Wait(() => duel.CanAct, 30f);
				// Thirty extra frames let the spawn settle before positions are recorded.
				yield return Frames(30);
				row.spawn = Positions(); row.crew = Array.ConvertAll(crew, u => u.ToString());
				row.gap = Vector3.Distance(row.spawn[0], row.spawn[1]);
				for (int u=0;u<4;u++) {
					Need(duel.UnitGrounded(u), $"unsupported at spawn {u}");
					var b=ProjectedBounds(duel.CarrierObject(u),duel.ArenaCamera); row.bounds.Add(b);
					// The carrier's rendered mesh must lie inside the viewport, 0 to 1 on both
					// axes.
					Need(b.xMin>=0 && b.xMax<=1 && b.yMin>=0 && b.yMax<=1, $"offscreen carrier {u} {b}");
				}
				var cameraPos=duel.ArenaCamera.transform.position; float ortho=duel.ArenaCamera.orthographicSize;
				// Sweeps aim from 10 to 76.5 at strength 0.5, keeping the largest camera move plus
				// orthographic size change; neither that nor any carrier's move may reach 0.001.
				for(int k=0;k<20;k++) {
					duel.SetDragAim(10+3.5f*k, .5f); yield return null;
					row.aimDrift=Mathf.Max(row.aimDrift,Vector3.Distance(cameraPos,duel.ArenaCamera.transform.position)+
						Mathf.Abs(ortho-duel.ArenaCamera.orthographicSize));
				}
				for(int u=0;u<4;u++) row.idleDrift=Mathf.Max(row.idleDrift,Vector3.Distance(row.spawn[u],duel.CarrierPosition(u)));
				Need(row.aimDrift<.001f && row.idleDrift<.001f, "aim camera or idle movement");
				// A fixed aim puts the arrow check and spawn screenshot in the same state.
				duel.SetDragAim(45, .5f);
				yield return new WaitForEndOfFrame(); CheckArrows(row);
				if (!controlsOnly) yield return Capture(row, "spawn");
				if (!controlsOnly && !MM2LaunchArgs.Has("--mm2-captures-only66")) {
					Need(FindShot(row), "No direct shot found from unchanged spawn: " + cell);
					// FindShot leaves its last trial aim set, so the chosen angle and strength are
					// applied again.
					duel.SetDragAim(row.angle, row.strength);
					// Health, impact count and solid cells are read before Fire so damage,
					// resolution and terrain loss are measured as differences.
					float targetBefore=duel.Health(row.target),mateBefore=duel.Health(row.mate); int impacts=duel.ImpactsResolved;
					int cellsBefore=Solid(); Need(duel.Fire(),"real Fire refused"); row.shot=true;
					// Stops waiting once an impact resolves or nothing is flying; exactly one new
					// impact is then required.
					yield return Wait(()=>duel.ImpactsResolved>impacts||!duel.IsFlying,20);
					Need(duel.ImpactsResolved==impacts+1,"shot missed");
					row.impact=duel.LastImpact; row.impactError=Vector2.Distance(row.predicted,row.impact);
					row.targetDamage=targetBefore-duel.Health(row.target); row.mateDamage=mateBefore-duel.Health(row.mate);
					row.isolated=row.mateDamage==0; row.removedCells=cellsBefore-Solid();
					// The real hit must deal at least 33.9 to the target and land within 0.05 of
					// the traced point.
					Need(row.targetDamage>=33.9f && row.impactError<.05f,"real direct hit disagrees with trace");
					// On the standard cell the normal run needs zero teammate damage, while the
					// baseline-control run must show some.
					if (!report.baselineControl && cell == "lunar-turquoise--standard") Need(row.isolated, "separated target's teammate damaged");
					if (report.baselineControl && cell == "lunar-turquoise--standard") Need(row.mateDamage>0, "baseline did not reproduce double damage");
					yield return Wait(()=>duel.CanAct,30); row.turnAfter=duel.TurnNumber; row.grounded=true;
					for(int u=0;u<4;u++) if(duel.Living(u)) row.grounded&=duel.UnitGrounded(u);
					Need(row.turnAfter>1 && row.grounded,"turn/settle failed"); yield return Capture(row,"impact");
				}
				menu.Rematch(); yield return Wait(()=>duel.CanAct,30); row.rematchSame=true;
				// All four carriers must return within 0.0001 of the recorded spawn.
				for(int u=0;u<4;u++) row.rematchSame&=Vector3.Distance(row.spawn[u],duel.CarrierPosition(u))<.0001f;
				Need(row.rematchSame,"rematch geometry changed");
				// Saving after each row keeps earlier rows on disk if a later check throws.
				row.pass = row.arrowsShown && row.arrowsDistinct && row.arrowFacesSafe; Save();
			}
			menu.OpenMain(); Finish();
		}

		/// <summary>
		/// Converts the simulated safe pixel rect into HUD units by dividing by the HUD's last
		/// scale, then derives overlap, separation and containment flags; safe (186, 63, 2250,
		/// 1143) at scale 3 becomes (62, 21, 750, 381).
		/// </summary>
		private void CheckArrows(Row row) {
			var hud=menu.GetComponent<MM2Hud>(); Need(hud!=null,"missing HUD");
			float s=hud.LastScale;
			row.leftArrowHit=hud.LeftArrowHit;
			row.rightArrowHit=hud.RightArrowHit;
			row.leftArrowFace=hud.LeftArrowRect;
			row.rightArrowFace=hud.RightArrowRect;
			var safe=MM2TouchProfile.SafeGuiPixels;
			row.safeGui=new Rect(safe.x/s,safe.y/s,safe.width/s,safe.height/s);
			row.arrowsShown=hud.ArrowsShown;
			row.arrowsClear=hud.ArrowsClear;
			row.arrowCenterSeparation=row.rightArrowHit.center.x-row.leftArrowHit.center.x;
			row.arrowsDistinct=!row.leftArrowHit.Overlaps(row.rightArrowHit) &&
				row.arrowCenterSeparation>0;
			row.arrowsSafe=
				row.safeGui.Contains(row.leftArrowHit.min) &&
				row.safeGui.Contains(row.leftArrowHit.max) &&
				row.safeGui.Contains(row.rightArrowHit.min) &&
				row.safeGui.Contains(row.rightArrowHit.max);
			row.arrowFacesSafe=
				row.safeGui.Contains(row.leftArrowFace.min) &&
				row.safeGui.Contains(row.leftArrowFace.max) &&
				row.safeGui.Contains(row.rightArrowFace.min) &&
				row.safeGui.Contains(row.rightArrowFace.max);
			// Overflow is the farthest either hit rect reaches past any safe edge, scaled back to
			// pixels; xMin 60 against 62 at scale 3 gives 6, and a rect fully inside gives 0.
			foreach(var hit in new[]{row.leftArrowHit,row.rightArrowHit}) {
				float px=s*Mathf.Max(0,
					row.safeGui.xMin-hit.xMin,
					hit.xMax-row.safeGui.xMax,
					row.safeGui.yMin-hit.yMin,
					hit.yMax-row.safeGui.yMax);
				row.hitSafeAreaOverflowPixels=Mathf.Max(row.hitSafeAreaOverflowPixels,px);
			}
			// Controls-only mode only records these flags.
			if (!MM2LaunchArgs.Has("--mm2-controls-only66"))
				Need(row.arrowsShown && row.arrowsDistinct && row.arrowFacesSafe,
					"unsafe or overlapping rendered movement arrows: "+
					row.cell+" "+row.crew[0]);
		}
		/// <summary>
		/// Tries angles 12 to 80 in steps of 2 and strengths 0.2 to 1.0 in steps of 1/40, 1155
		/// traces, all from positions taken before any aim change. Among hits on an enemy, the
		/// normal run keeps the lowest predicted teammate splash and the baseline control the
		/// highest; strict comparison keeps the earliest of equal candidates.
		/// </summary>
		private bool FindShot(Row row) {
			var positions = new Vector2[4];
			for (int i=0;i<4;i++) positions[i]=duel.CarrierPosition(i);
			int shooter=duel.ActivePlayer; float best=report.baselineControl?-1:float.MaxValue; bool found=false;
			for (float a=12; a<=80; a+=2)
				for (int p=8;p<=40;p++) {
					float strength=p/40f; duel.SetDragAim(a,strength);
					var hit=MM2LayeredFlight.Trace(duel.LayeredModel,duel.MuzzlePosition,duel.LaunchVelocity,duel.Wind,positions,shooter,2);
					row.tracedShots++;
					if (!hit.Contact || hit.Unit<0 || duel.SideOf(hit.Unit)==duel.SideOf(shooter)) continue;
					// Seats pair as 0-1 and 2-3, so 2's teammate is 3 and 3's is 2.
					int mate=hit.Unit%2==0?hit.Unit+1:hit.Unit-1;
					var mateCenter=MM2BodyGeometry.Center(positions[mate]);
					// Teammate splash counts as zero when layered cover lies between the impact
					// and the teammate's center.
					float mateDamage=duel.LayeredCoverBlocks(hit.Point,mateCenter)
						? 0f : MM2Ballistics.SplashDamage(Vector2.Distance(hit.Point,mateCenter),false);
					if (mateDamage>0) row.tracedDoubleDamage++;
					bool better=!found || (report.baselineControl?mateDamage>best:mateDamage<best);
					if (!better) continue;
					found=true; best=mateDamage; row.angle=a; row.strength=strength;
					row.target=hit.Unit; row.mate=mate; row.predicted=hit.Point;
				}
			return found;
		}
		/// <summary>
		/// Unions viewport positions of every vertex of visible mesh renderers, skipping disabled,
		/// forced-off, particle, line and shadow-only ones. Skinned meshes are baked so the current
		/// pose is measured, and the baked copy is destroyed afterwards.
		/// </summary>
		private static Rect ProjectedBounds(GameObject g, Camera cam) {
			var min=Vector2.positiveInfinity; var max=Vector2.negativeInfinity; int n=0;
			foreach (var r in g.GetComponentsInChildren<Renderer>()) {
				if (!r.enabled || r.forceRenderingOff || r is ParticleSystemRenderer ||
					r is LineRenderer || r.shadowCastingMode==UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) continue;
				var skinned = r as SkinnedMeshRenderer; var filter = r.GetComponent<MeshFilter>();
				var mesh = skinned != null ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
				if (mesh == null) continue; Mesh baked = null;
				try {
					if (skinned != null) {
						baked = new Mesh(); skinned.BakeMesh(baked); mesh = baked;
					}
					foreach (var v0 in mesh.vertices) {
						var viewport = cam.WorldToViewportPoint(r.transform.TransformPoint(v0));
						min=Vector2.Min(min,viewport); max=Vector2.Max(max,viewport); n++;
					}
				} finally { if (baked != null) Destroy(baked); }
			}
			Need(n>0,"no carrier mesh");
			return Rect.MinMaxRect(min.x,min.y,max.x,max.y);
		}
		private void Save() => File.WriteAllText(Path.Combine(root,"RESULT-SPAWN66.json"),JsonUtility.ToJson(report,true));
		/// <summary>
		/// Passes only with an empty error, at least one row and every row passing; with the exit
		/// flag the process quits with code 0 on pass and 1 on fail.
		/// </summary>
		private void Finish() {
			report.complete=true;
			report.passed=report.error=="" && report.rows.Count>0 && report.rows.TrueForAll(r=>r.pass);
			Save(); Debug.Log("MM2_SPAWN66_END "+(report.passed?"PASS":"FAIL")+" "+report.error);
			AudioListener.volume=savedVolume; MM2Handedness.RightHanded=savedRight; MM2TouchProfile.EndSimulation();
			MM2IPadFraming.OverrideForChecks(null);
			if (MM2LaunchArgs.Has("--mm2-proof66-exit")) Application.Quit(report.passed?0:1);
		}
		/// <summary>
		/// One result per run of a cell; fields of skipped steps keep defaults, so shot stays false
		/// in controls-only mode.
		/// </summary>
		[Serializable] private sealed class Row {
			public string cell; public string[] crew; public Vector3[] spawn;
			public float gap; public float angle,strength; public int target,mate;
			public float targetDamage,mateDamage,impactError,aimDrift,idleDrift;
			public Vector2 predicted,impact;
			public bool pass,shot,isolated,grounded,rematchSame,arrowsShown,arrowsClear,arrowsDistinct,arrowsSafe,arrowFacesSafe;
			public Rect leftArrowHit,rightArrowHit,safeGui;
			public float arrowCenterSeparation,hitSafeAreaOverflowPixels;
			public Rect leftArrowFace,rightArrowFace;
			public string error = "";
			public int removedCells,turnAfter,tracedShots,tracedDoubleDamage;
			public List<Rect> bounds=new(); public List<string> captures=new();
		}
		[Serializable] private sealed class Report {
			public string platform, build = MM2OnlineProtocol.Build, error = "";
			public bool baselineControl, complete, passed;
			public int width, height;
			public Rect actualScreenSafeArea, simulatedSafeArea;
			public List<Row> rows = new();
		}
	}
		/// <summary>
		/// TryLayout places and clips the quad, and Alpha and Pixel shade it per UV point through
		/// Sample.
		/// </summary>
		public static class MM2TeamGroundLight {
		public const int TextureWidth=256, TextureHeight=64;
		public const float CorePerBody=1.274f;
		public const float MinCorePerWorld=0.036f;
		public const float MaxCorePerWorld=0.075f;
		public const float QuadWidth=1.26f, QuadRise=0.06f, QuadHeight=0.31f;
		public const float CoreThickness=0.0544f, HaloDepth=0.2154f;
		private const float CoreFade=0.10f;
		private const float HaloHalfWidth=0.595f,
			HaloRadiusX=0.8415f, HaloRadiusY=0.2924f,
			HaloPeak=0.62f, HaloMid=0.25f;
		private const float HaloLift=0.45f, HaloSoftness=0.0115f;
		private const float BloomSigma=0.0415f, BloomDrop=0.0213f, BloomPeak=0.91f;
		private const float Edge=0.005f;
		/// <summary>
		/// Sides other than 0 and 1 get transparent colors.
		/// </summary>
		public static Color TeamColor(int side)=>side==1?new Color(1,.6784314f,.39607844f,1):
			side==0?new Color(.38431373f,.90588236f,.85882354f,1):Color.clear;
		public static Color HotColor(int side)=>side==1?new Color(1,.9411765f,.7411765f,1):
			side==0?new Color(.78039217f,1,.9411765f,1):Color.clear;
		public static bool Visible(int side,bool present,bool living,float hp,bool grounded)=>
			(side==0 || side==1) && present && living && Finite(hp) && hp>0 && grounded;
		// Keep the separate teammate selector readable at minimum zoom and
		// prevent the core from growing past the object's authored body scale.
		public static float CoreLength(float bodyWidth,float worldWidth)=>
			Mathf.Clamp(bodyWidth*CorePerBody,worldWidth*MinCorePerWorld,worldWidth*MaxCorePerWorld);
		/// <summary>
		/// The quad is core x 1.26 wide and core x 0.31 tall, centered on the foot and dropped core
		/// x 0.06 below it, then clipped to the world; uv is the matching sub-rect measured from
		/// the quad's top. With core 4, the quad is 5.04 by 1.24; a foot at x 1 with world xMin 0
		/// loses 1.52 on the left, so uv.x is about 0.30.
		/// </summary>
		public static bool TryLayout(Vector3 footPixel,float bodyWidth,float bodyHeight,
			float screenHeight,float scale,Rect world,out Rect draw,out Rect uv) {
			draw=uv=default;
			if (!Finite(footPixel.x)||!Finite(footPixel.y)||!Finite(footPixel.z)||footPixel.z<=0 ||
				!Finite(bodyWidth)||!Finite(bodyHeight)||bodyWidth<=0||bodyHeight<=0||
				!Finite(scale)||scale<=0||!Finite(screenHeight)||
				!Finite(world.x)||!Finite(world.y)||!Finite(world.width)||!Finite(world.height)||
				world.width<=0||world.height<=0) return false;
			var foot=MM2CarrierOverlay.ToLogical(new Vector2(footPixel.x,footPixel.y),screenHeight,scale);
			if (!world.Contains(foot)) return false;
			float core=CoreLength(bodyWidth,world.width), quadW=core*QuadWidth,
				quadH=core*QuadHeight;
			var requested=new Rect(foot.x-quadW*.5f,foot.y-core*QuadRise,quadW,quadH);
			float left=Mathf.Max(requested.xMin,world.xMin), right=Mathf.Min(requested.xMax,world.xMax);
			float bottom=Mathf.Max(requested.yMin,world.yMin), top=Mathf.Min(requested.yMax,world.yMax);
			if (right<=left || top<=bottom) return false;
			draw=Rect.MinMaxRect(left,bottom,right,top);
			uv=new Rect((left-requested.xMin)/quadW,(requested.yMax-top)/quadH,
				(right-left)/quadW,(top-bottom)/quadH);
			return true;
		}
		// `x`/`y` are quad UV.
		public static float Alpha(float x,float y) {
			// Layers stack like transparencies: core 0.5 and bloom 0.5 without halo give 1 - 0.5 x
			// 0.5 = 0.75.
			if (!Sample(x,y,out float core,out _,out var bloom,out var halo)) return 0;
			return 1-(1-core)*(1-bloom)*(1-halo);
		}
		public static Color Pixel(int side,float x,float y) {
			var coreColor=TeamColor(side);
			if (side!=0 && side!=1) return Color.clear;
			coreColor.a=0;
			if (!Sample(x,y,out float core,out float hot,out float bloom,out float halo))
				return coreColor;
			var hotColor=HotColor(side);
			// Core over bloom over halo; the weights sum to Alpha's value, and the color is their
			// weighted average.
			float coreWeight=core;
			float bloomWeight=bloom*(1-core);
			float haloWeight=halo*(1-core)*(1-bloom);
			float alpha=coreWeight+bloomWeight+haloWeight;
			if (alpha<=0) return coreColor;
			var coreHot=Color.Lerp(coreColor,hotColor,hot);
			var haloColor=Color.Lerp(coreColor,hotColor,HaloLift);
			return new Color(
				(coreHot.r*coreWeight+coreColor.r*bloomWeight+haloColor.r*haloWeight)/alpha,
				(coreHot.g*coreWeight+coreColor.g*bloomWeight+haloColor.g*haloWeight)/alpha,
				(coreHot.b*coreWeight+coreColor.b*bloomWeight+haloColor.b*haloWeight)/alpha,alpha);
		}
		/// <summary>
		/// Maps UV into core-length units: along runs from 0 at the center to 0.63 at the sides,
		/// rise from -0.06 to 0.25. texelAA fades all layers within two texels of the border, so x
		/// = 1/256 gives 0.5, and at the border every layer is zero even though true is returned.
		/// </summary>
		private static bool Sample(float x,float y,out float core,out float hot,out float bloom,
			out float halo) {
			core=hot=bloom=halo=0;
			if (!Finite(x)||!Finite(y)||x<0||x>1||y<0||y>1) return false;
			float along=Mathf.Abs(x-.5f)*QuadWidth;
			float rise=y*QuadHeight-QuadRise;
			float texelAA=Mathf.Clamp01(
				Mathf.Min(Mathf.Min(x,1-x)*TextureWidth,Mathf.Min(y,1-y)*TextureHeight)*.5f);
			if (texelAA<=0) return true;
			// The core is a capsule 0.0544 thick resting on rise 0 with rounded ends at along 0.5,
			// antialiased over Edge and tapered over the last 0.10 toward each tip.
			float radius=CoreThickness*.5f, centerAlong=.5f-radius, centerRise=radius;
			float dx=Mathf.Max(along-centerAlong,0), dy=rise-centerRise;
			float coreDistance=Mathf.Sqrt(dx*dx+dy*dy)-radius;
			core=Mathf.Clamp01(.5f-coreDistance/Edge)*
				Mathf.Clamp01((.5f-along)/CoreFade)*texelAA;
			// hot is 1 at the center and reaches 0 at along 0.4.
			hot=Mathf.Clamp01(1-along/.4f);
			// Bloom is a box spanning the core's length and a core-thick band from rise BloomDrop,
			// blurred by a Gaussian of sigma BloomSigma, computed per axis as a difference of Erf
			// values.
			float bloomErfScale=BloomSigma*1.41421356f;
			bloom=BloomPeak*texelAA*.5f*
				(Erf((along+.5f)/bloomErfScale)-Erf((along-.5f)/bloomErfScale))*
				.5f*(Erf((rise-BloomDrop)/bloomErfScale)-Erf((rise-BloomDrop-CoreThickness)/bloomErfScale));
			float sx=along/HaloRadiusX,sy=(rise-.0086159995f)/HaloRadiusY;
			float d=Mathf.Sqrt(sx*sx+sy*sy);
			// Falls linearly from 0.62 at the ellipse center to 0.25 at distance 0.39 and to 0 at
			// 0.75; Lerp clamps, so it stays 0 beyond.
			float shape=d<.39f
				?Mathf.Lerp(HaloPeak,HaloMid,d/.39f) : Mathf.Lerp(HaloMid,0,(d-.39f)/.36f);
			// Smoothsteps of width 0.046 around rise 0, rise HaloDepth and along HaloHalfWidth cut
			// the halo to that box with soft edges.
			float featherDepth=HaloSoftness*2f, depthFade=Fade(-featherDepth,featherDepth,rise)*
				Fade(-featherDepth,featherDepth,HaloDepth-rise);
			float sideFade=Fade(-featherDepth,featherDepth,HaloHalfWidth-along);
			halo=Mathf.Max(shape,0)*texelAA*depthFade*sideFade;
			return true;
		}
		/// <summary>
		/// A value at the midpoint of from and to gives 0.5.
		/// </summary>
		private static float Fade(float from,float to,float value)=>
			Mathf.SmoothStep(0,1,Mathf.InverseLerp(from,to,value));
		/// <summary>
		/// A polynomial times exp(-a²) approximates the error function for |value|, and the input's
		/// sign is restored, so Erf(-v) = -Erf(v).
		/// </summary>
		private static float Erf(float value) {
			float sign=value<0?-1:1, a=Mathf.Abs(value), t=1/(1+.3275911f*a);
			float p=t*(.2548296f+t*(-.28449672f+t*(1.4214138f+t*(-1.4531521f+t*1.0614054f))));
			return sign*(1-p*Mathf.Exp(-a*a));
		}
		private static bool Finite(float value)=>!float.IsNaN(value) && !float.IsInfinity(value);
	}
}
