/*
 * Runs only when the game is launched with the proof flag. It attaches a helper object that drives
 * the real menu, HUD and pull handlers through their probe calls to check how the walk arrows
 * behave, and saves screenshots along the way. Start steps Run by hand, so any exception thrown in
 * Run or its nested helper coroutines becomes the recorded failure. Finish runs once, from Start
 * or from the 150-second watchdog in Update. It restores the saved PlayerPrefs, capture frame rate
 * and volume, writes arrows.json and quits with exit code 0 on pass or 1 on fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    public sealed class MM2MovementArrowProof : MonoBehaviour
    {
        private const string Flag = "--mm2-arrow-proof";
        /// <summary>
        /// Serialized by JsonUtility into arrows.json, so only public fields are written; checks
        /// counts every Check call, including the one that fails.
        /// </summary>
        [Serializable] private sealed class Report
        {
            public bool passed;
            public bool preferencesRestored;
            public bool physicalMouseTested = false;
            public int checks;
            public int shotsBefore;
            public int shotsAfter;
            public float clickDistance;
            public float holdDistance;
            public float queuedDistance;
            public float queuedNetDistance;
            public string failure = "";
            public string method = "Production HUD probe handlers and MoveActive in native player; actual framebuffer captures";
            public List<string> files = new List<string>();
        }
        private readonly Report report = new Report();
        private MM2Scene scene; private MM2Menu menu; private MM2Duel duel; private MM2Hud hud; private MM2DragLaunch drag;
        /// <summary>
        /// saved gates restoration in Finish: it turns true only after all old values are read, so
        /// a run that fails earlier does not overwrite preferences with defaults.
        /// </summary>
        private string output, oldArena; private int oldTerrain; private bool hadArena, hadTerrain, saved, ended; private float started, oldVolume; private int oldCapture;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Attach()
        {
            // The FindFirstObjectByType test keeps a second scene load from adding a duplicate
            // harness.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0 && FindFirstObjectByType<MM2MovementArrowProof>() == null) new GameObject("MM2 Movement Arrow Proof").AddComponent<MM2MovementArrowProof>();
        }
        /// <summary>
        /// The thrown exception is caught by the loop in Start, which ends the run with that
        /// message as the failure.
        /// </summary>
        private void Check(bool ok, string message) { report.checks++; if (!ok) throw new InvalidOperationException(message); }
        private IEnumerator Start()
        {
            started = Time.realtimeSinceStartup;
            // C# forbids yield return inside a try block that has a catch clause, so enumerators
            // are advanced by hand. A yielded IEnumerator is pushed and run inline, and when it
            // finishes, popping it resumes its parent. Any other value, such as null or
            // WaitForEndOfFrame, is passed on to Unity.
            var stack=new Stack<IEnumerator>(); stack.Push(Run());
            while(stack.Count>0){bool more;object value=null;try{more=stack.Peek().MoveNext();if(more)value=stack.Peek().Current;}catch(Exception e){report.failure=e.ToString();break;}
                if(!more)stack.Pop();else if(value is IEnumerator child)stack.Push(child);else yield return value;}
            Finish();
        }
        /// <summary>
        /// The started &gt; 0 test keeps the watchdog off until Start has run. StopAllCoroutines
        /// halts Start so its own Finish call never happens, and ended guards against a second call
        /// anyway.
        /// </summary>
        private void Update(){if(!ended&&started>0f&&Time.realtimeSinceStartup-started>150f){report.failure="Arrow proof watchdog";StopAllCoroutines();Finish();}}
        private IEnumerator Run()
        {
            string[] args=Environment.GetCommandLineArgs(); int i=Array.IndexOf(args,"--mm2-arrow-out"); Check(i>=0&&i+1<args.Length&&Path.IsPathRooted(args[i+1]),"absolute output required");
            // The output folder must not already exist, so captures from an earlier run cannot mix
            // with this one.
            string candidate=args[i+1]; Check(!Directory.Exists(candidate)&&!File.Exists(candidate),"fresh output required"); output=candidate; Directory.CreateDirectory(output);
            oldCapture=Time.captureFramerate; oldVolume=AudioListener.volume; AudioListener.volume=0f; hadArena=PlayerPrefs.HasKey("Moonmail2.Arena.v1"); oldArena=PlayerPrefs.GetString("Moonmail2.Arena.v1",""); hadTerrain=PlayerPrefs.HasKey("mm2.terrain.approved.v1"); oldTerrain=PlayerPrefs.GetInt("mm2.terrain.approved.v1",0); saved=true;
            // With captureFramerate at 60, each frame advances game time by exactly 1/60 s, so
            // Frames(45) is 0.75 s of game time however fast the machine renders.
            Screen.SetResolution(1920,900,FullScreenMode.Windowed); Time.captureFramerate=60;
            // Polls for up to 600 frames until the scene components exist and the duel has reached
            // a turn.
            for(int f=0;f<600;f++){scene=FindFirstObjectByType<MM2Scene>();if(scene!=null){menu=scene.GetComponent<MM2Menu>();duel=scene.GetComponent<MM2Duel>();}
                if(menu!=null&&duel!=null&&duel.TurnNumber>0)break;yield return null;}
            Check(menu!=null&&duel!=null,"game ready");
            hud=scene.GetComponent<MM2Hud>();drag=scene.GetComponent<MM2DragLaunch>();Check(hud!=null&&drag!=null,"production HUD and pull handlers");
            menu.SelectTerrain(MM2TerrainKind.Standard);Check(menu.SelectArena("lunar-turquoise"),"Turquoise selection");
            menu.OpenSelector(0);menu.Select(CarrierKind.Post);menu.OpenSelector(1);menu.Select(CarrierKind.Cargo);menu.ConfigureMatch(2,2);Check(menu.StartPair(),"ordinary start");
            yield return Ready();yield return Frames(3);
            Check(hud.ArrowsShown&&hud.ArrowsEnabled&&hud.ArrowsClear,"arrows visible, enabled and clear");
            // Arrow hit regions must not overlap the active carrier's body, and each arrow's
            // bottom edge must lie within 40 logical units of the body's bottom edge.
            Check(!hud.LeftArrowHit.Overlaps(hud.BodyRect(duel.ActivePlayer))&&!hud.RightArrowHit.Overlaps(hud.BodyRect(duel.ActivePlayer)),"hit regions clear of carrier");
            Check(Mathf.Abs(hud.LeftArrowRect.yMax-hud.BodyRect(duel.ActivePlayer).yMax)<40f&&Mathf.Abs(hud.RightArrowRect.yMax-hud.BodyRect(duel.ActivePlayer).yMax)<40f,"arrows stay at feet level");
            yield return Capture("01-ready.png");
            report.shotsBefore=duel.ShotsFired;Vector2 left=Pixel(hud.LeftArrowHit.center),right=Pixel(hud.RightArrowHit.center);
            Check(hud.OwnsPointer(left)&&hud.OwnsPointer(right),"both arrow regions own presses");
            // A pointer probe at the right arrow must not start an aim, and a later probe with
            // code 2 far outside the window must leave the shot count unchanged.
            drag.ProbePointer(0,right,true);Check(!duel.PointerAimHeld,"arrow press cannot begin pull");
            drag.ProbePointer(2,new Vector2(Screen.width+300f,-100f),false);Check(duel.ShotsFired==report.shotsBefore,"off-window release after arrow cannot fire");
            // Holding: the press is admitted, then 45 frames pass with no release, and
            // MovesRemaining must not change.
            float before=duel.MovesRemaining; Check(hud.ProbeArrowPress(1),"right click admitted");yield return Frames(45);
            report.holdDistance=before-duel.MovesRemaining;Check(Mathf.Abs(report.holdDistance)<.001f,"holding a mouse press does not repeat or move");
            // After release, 24 frames let the single step finish; for example, 3.0 before and
            // 2.25 after gives 0.75, which is within the 0.035 tolerance.
            hud.ProbeArrowRelease(true);yield return Frames(24);report.clickDistance=before-duel.MovesRemaining;Check(Mathf.Abs(report.clickDistance-.75f)<.035f,"short click delivers exact step");
            Check(!hud.MoveButtons.Active,"click completes");yield return Ready();yield return Frames(2);yield return Capture("02-after-step.png");
            menu.Rematch();yield return Ready();yield return Frames(3);before=duel.MovesRemaining;float startX=duel.CarrierPosition(duel.ActivePlayer).x;
            // Four press and release pairs are issued in the same frame, so the steps must queue:
            // 4 × 0.75 = 3.0 consumed, and right, right, left, left nets zero displacement.
            foreach(int direction in new[]{1,1,-1,-1}){Check(hud.ProbeArrowPress(direction),"rapid click admitted");hud.ProbeArrowRelease(true);}
            yield return Frames(90);report.queuedDistance=before-duel.MovesRemaining;report.queuedNetDistance=duel.CarrierPosition(duel.ActivePlayer).x-startX;
            Check(Mathf.Abs(report.queuedDistance-3f)<.035f,"four clicks consume the existing 3m allowance");Check(Mathf.Abs(report.queuedNetDistance)<.035f,"right right left left returns to the original position");
            Check(!hud.MoveButtons.Active&&!hud.ArrowsEnabled,"empty allowance stops and disables arrows");Check(!hud.ProbeArrowPress(1),"fifth click cannot add movement");yield return Capture("03-four-clicks.png");
            // Leaving the arrow and then releasing outside it must cancel the walk. before is read
            // after the cancel, so any later drop in the 8 frames would be a trailing step.
            menu.Rematch();yield return Ready();yield return Frames(3);Check(hud.ProbeArrowPress(1),"outside cancel admitted");yield return Frames(2);hud.ProbeArrowLeave();hud.ProbeArrowRelease(false);before=duel.MovesRemaining;yield return Frames(8);
            Check(!hud.MoveButtons.Active&&Mathf.Abs(before-duel.MovesRemaining)<.001f,"leaving arrow cancels without trailing step");
            Check(hud.ProbeArrowPress(1),"menu cancel admitted");hud.ProbeArrowRelease(true);menu.OpenMain();yield return Frames(2);Check(!hud.MoveButtons.Active&&!hud.ArrowsShown,"menu cancels and hides arrows");
            // The body's center must not be claimed by the HUD, so a pull can still begin on the
            // carrier itself.
            menu.Rematch();yield return Ready();yield return Frames(3);Vector2 body=Pixel(hud.BodyRect(duel.ActivePlayer).center);Check(!hud.OwnsPointer(body),"carrier still available for pull");
            drag.ProbePointer(0,body,true);Check(duel.PointerAimHeld,"ordinary carrier pull still begins");drag.ProbePointer(1,body+new Vector2(-140f,-30f),true);yield return Frames(2);
            // Probe code 3 ends the pull, and the arrows must then reappear.
            Check(!hud.ArrowsShown&&!hud.ProbeArrowPress(1),"pull hides and disables walk arrows");yield return Capture("04-pull-kept-clear.png");drag.ProbePointer(3,body,true);yield return Frames(3);Check(hud.ArrowsShown,"arrows return after cancelled pull");
            report.shotsAfter=duel.ShotsFired;Check(report.shotsAfter==report.shotsBefore,"all arrow gestures caused zero shots");yield return Capture("05-ready-again.png");report.passed=true;
        }
        /// <summary>
        /// Scales HUD logical coordinates by LastScale and flips y, since screen y grows upward.
        /// For example, (100, 50) at scale 2 on a 900-pixel-high screen gives (200, 800).
        /// </summary>
        private Vector2 Pixel(Vector2 logical)=>new Vector2(logical.x*hud.LastScale,Screen.height-logical.y*hud.LastScale);
        /// <summary>
        /// Waits in real time, not game time, so the 30 s limit holds even with the fixed capture
        /// rate.
        /// </summary>
        private IEnumerator Ready(){float start=Time.realtimeSinceStartup;while(!duel.CanAct){Check(Time.realtimeSinceStartup-start<30f,"ready timeout "+duel.Phase);yield return null;}}
        private static IEnumerator Frames(int count){for(int i=0;i<count;i++)yield return null;}
        private IEnumerator Capture(string name)
        {yield return new WaitForEndOfFrame();var shot=ScreenCapture.CaptureScreenshotAsTexture();try{File.WriteAllBytes(Path.Combine(output,name),shot.EncodeToPNG());report.files.Add(name);}finally{Destroy(shot);}}
        private void Finish(){
            if(ended)return;ended=true;
            // A key that existed before gets its old value back, and a key that did not is
            // deleted, leaving preferences as they were found.
            if(saved){if(hadArena)PlayerPrefs.SetString("Moonmail2.Arena.v1",oldArena);else PlayerPrefs.DeleteKey("Moonmail2.Arena.v1");if(hadTerrain)PlayerPrefs.SetInt("mm2.terrain.approved.v1",oldTerrain);else PlayerPrefs.DeleteKey("mm2.terrain.approved.v1");PlayerPrefs.Save();report.preferencesRestored=true;Time.captureFramerate=oldCapture;AudioListener.volume=oldVolume;}
            // output is still null if Run failed before accepting a path, and then no report file
            // is written.
            if(!string.IsNullOrEmpty(output))File.WriteAllText(Path.Combine(output,"arrows.json"),JsonUtility.ToJson(report,true));
            Debug.Log("MM2_ARROW_PROOF "+(report.passed?"PASS":"FAIL")+" checks="+report.checks+" failure="+report.failure);Application.Quit(report.passed?0:1);
        }
    }
}
