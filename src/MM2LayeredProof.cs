/*
 * Runs a scripted, command-line-triggered capture of a layered-terrain match and writes JSON
 * snapshots, PNG screenshots and a timed frame clip to an absolute output folder. Start validates
 * options and sibling components, then GuardedRun steps the Run coroutine, which drives the menu
 * and duel through breach shots, diagnostic collapse cuts, wind shots, rematch, preset switch and
 * a return to the original terrain. Clip records frames in parallel while Update enforces a
 * real-time watchdog. Both completion and Fail set finished, which halts every loop, and both
 * restore the saved arena preference.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Globalization;using System.IO;using UnityEngine;
namespace Moonmail2{
public sealed class MM2LayeredProof:MonoBehaviour{
 /// <summary>
 /// The flag is looked up in the raw process arguments, so Start and Update both no-op in ordinary
 /// launches.
 /// </summary>
 public const string Flag="--mm2-layered-proof";public static bool Requested=>Array.IndexOf(Environment.GetCommandLineArgs(),Flag)>=0;
 MM2Menu menu;MM2Duel duel;MM2Scene scene;string output;string originalArenaPreference;bool hadArenaPreference;float started;float deadline;float clipStarted;float clipDuration;int fps;int frame;bool finished;bool clipRunning;
 /// <summary>
 /// Per-marker snapshot serialized by JsonUtility; each array is indexed by unit number and sized
 /// to UnitCount at the time of the mark.
 /// </summary>
 readonly List<string> events=new List<string>();[Serializable]sealed class Fact{public string marker,preset;public float seconds;public int units,people,turn,shots;public int removedCells,fallingChunks,meshRevision,modelRevision;public int windLevel,shotWindTurn;public float shotWind,launchSpeed;public bool diagnostic,native_acceptance;public float[]x;public float[]y;public float[]hp;public int[]floor;public int[]owner;public bool[]alive,grounded;public string stage="native capture pending human visual review";}
 /// <summary>
 /// Returns the argument right after key, or fallback when the key is absent or is the last
 /// argument.
 /// </summary>
 static string Option(string key,string fallback){string[] values=Environment.GetCommandLineArgs();int i=Array.IndexOf(values,key);return i>=0&&i+1<values.Length?values[i+1]:fallback;}
 /// <summary>
 /// Without the flag the component disables itself so Update stops running.
 /// </summary>
 void Start(){if(!Requested){enabled=false;return;}started=Time.realtimeSinceStartup;
  // Out-of-range settings are clamped rather than rejected, e.g. seconds 200 becomes 90 and clip
  // fps 0 becomes 1. The arena preference is saved before the menu changes it so RestorePreference
  // can put it back or delete it.
  try{output=Option("--mm2-layered-out","");if(string.IsNullOrWhiteSpace(output)||!Path.IsPathRooted(output))throw new ArgumentException("Explicit absolute --mm2-layered-out is required");Directory.CreateDirectory(output);deadline=Mathf.Clamp(float.Parse(Option("--mm2-layered-seconds","90"),CultureInfo.InvariantCulture),15,90);fps=Mathf.Clamp(int.Parse(Option("--mm2-layered-clip-fps","8")),1,12);clipDuration=Mathf.Clamp(float.Parse(Option("--mm2-layered-clip-seconds","30"),CultureInfo.InvariantCulture),5,30);menu=GetComponent<MM2Menu>();duel=GetComponent<MM2Duel>();scene=GetComponent<MM2Scene>();if(menu==null||duel==null||scene==null)throw new InvalidOperationException("Ordinary scene/menu required");hadArenaPreference=PlayerPrefs.HasKey("Moonmail2.Arena.v1");originalArenaPreference=PlayerPrefs.GetString("Moonmail2.Arena.v1","classic");StartCoroutine(GuardedRun());}catch(Exception e){Fail(e);}}
 /// <summary>
 /// Watchdog measured from Start in unscaled real time; it covers the whole run, not individual
 /// steps.
 /// </summary>
 void Update(){if(!finished&&Requested&&Time.realtimeSinceStartup-started>deadline)Fail(new TimeoutException("MM2_LAYERED_WATCHDOG"));}
 /// <summary>
 /// Run is advanced by hand because C# forbids yield return inside a try with catch; this way an
 /// exception thrown at any step of Run reaches Fail, and the loop exits once finished is set.
 /// </summary>
 IEnumerator GuardedRun(){IEnumerator task=Run();while(!finished){object yielded=null;bool moved=false;try{moved=task.MoveNext();if(moved)yielded=task.Current;}catch(Exception e){Fail(e);}if(finished||!moved)yield break;yield return yielded;}}
 /// <summary>
 /// The pass count is whatever the geometry checks return; fail is written as a literal 0.
 /// </summary>
 IEnumerator Run(){int geometry=MM2LayeredChecks.Run(s=>Debug.Log(s));File.WriteAllText(Path.Combine(output,"geometry-checks.json"),"{\"pass\":"+geometry+",\"fail\":0,\"native_acceptance\":false}");
  // Only the two listed preset names map to presets; any other name yields the default value,
  // which is rejected as None.
  string presetName=Option("--mm2-layered-preset","sheltered-outposts");MM2LayeredPreset preset=presetName=="two-levels"?MM2LayeredPreset.TwoLevels:presetName=="sheltered-outposts"?MM2LayeredPreset.ShelteredOutposts:default(MM2LayeredPreset);if(preset==MM2LayeredPreset.None)throw new ArgumentException("Unknown layered preset");int size=int.Parse(Option("--mm2-layered-size","2"));int humans=int.Parse(Option("--mm2-layered-people","2"));if(size<2||size>4)throw new ArgumentException("Layered capture size must be 2, 3 or 4");
  // The solo opponent is disabled so the script, not the AI component, fires every shot; the three
  // yielded frames let the new match build before it is inspected.
  menu.OpenTerrainTrials();menu.SelectTrial(preset);menu.ConfigureMatch(size,humans);if(!menu.SelectArena(Option("--mm2-layered-arena","lunar-turquoise")))throw new InvalidOperationException("Own-game arena unavailable");var solo=GetComponent<MM2SoloOpponent>();if(solo!=null)solo.enabled=false;if(!menu.StartPair())throw new InvalidOperationException("Menu StartPair failed");yield return null;yield return null;yield return null;
  // Expected spawn heights alternate by index within a team: for size 3, indices 0..5 give
  // i%size%2 of 0,1,0,0,1,0, so y must be 0,5,0,0,5,0 within 0.001.
  if(duel.UnitCount!=size*2||scene.Layered==null)throw new InvalidOperationException("Wrong live team/preset");for(int i=0;i<duel.UnitCount;i++)if(!duel.UnitGrounded(i)||Mathf.Abs(duel.CarrierPosition(i).y-(i%size%2==0?0:5))>0.001f)throw new InvalidOperationException("Explicit spawn floor mismatch");
  // The clip starts only after the intact screenshot, and its clipDuration limit counts from here.
  Mark("intact",false);yield return new WaitForEndOfFrame();Capture("01-intact.png");clipStarted=Time.realtimeSinceStartup;clipRunning=true;StartCoroutine(Clip());yield return new WaitForSecondsRealtime(1f);
  // At most 4*size+4 shots, 12 for size 2. The wait timer is set once per shot and reused below,
  // so the 8 seconds cover both reaching Ready and the flight.
  bool breachMarked=false;for(int shot=0;shot<(4*size+4) && !duel.IsFinished;shot++){float wait=Time.realtimeSinceStartup;while(duel.Phase!="Ready" && !duel.IsFinished){if(Time.realtimeSinceStartup-wait>8)throw new TimeoutException("Shot/settling did not complete");yield return null;}if(duel.IsFinished)break;
   // Wind is zeroed so BothFloorsExposed, which traces with zero wind, predicts the same paths.
   // Shooters between x 10 and 38 use 10 degrees, others 15; computer turns route the same attack
   // through ComputerAction with the current match, turn and version.
   duel.SetWindLevel(0);bool fired=false;float angle=duel.CarrierPosition(duel.ActivePlayer).x>10f&&duel.CarrierPosition(duel.ActivePlayer).x<38f?10:15;Action attack=()=>{duel.SetAim(angle,100);fired=duel.Fire();};if(duel.IsComputerTurn)duel.ComputerAction(duel.MatchId,duel.TurnNumber,duel.ActionVersion,attack);else{duel.SelectInputOwner(duel.ActiveOwner);attack();}if(!fired)throw new InvalidOperationException("Legal proof shot refused");while(duel.IsFlying||duel.Phase=="Settling"){if(Time.realtimeSinceStartup-wait>8)throw new TimeoutException("Flight/settling did not finish");yield return null;}Mark("shot-"+(shot+1).ToString("D2"),false);if(shot==3)Mark("damaged",false);
   // The breach is recorded once, on the first shot after which both checks succeed.
   if(!breachMarked&&BothFloorsExposed()){breachMarked=true;Mark("breached",false);yield return new WaitForEndOfFrame();Capture("02-breached.png");}}
  // Reaching here without a breach means every allowed shot ran without opening both routes.
  if(!breachMarked)throw new InvalidOperationException("No wind0 opponent route on both live floors after finite breach shots");Mark("exposed-after-shots",false);yield return new WaitForEndOfFrame();Capture("03-exposed.png");
  menu.Rematch();yield return null;yield return null;yield return null;Mark("collapse-intact",true);
  // Two passes of up to three cuts at y 1.5, first from x 1 to 6, then 13 to 18; a refused cut
  // ends that pass early.
  for(int shot=0;shot<2;shot++){for(int cut=0;cut<3&&!duel.IsFinished;cut++){float fromX=shot==0?1:13;float toX=shot==0?6:18;if(!duel.LayeredDiagnosticCut(fromX,1.5f,toX,1.5f))break;Mark("support-cut-"+shot+"-"+cut,true);float wait=Time.realtimeSinceStartup;while(duel.Phase=="Settling"){if(Time.realtimeSinceStartup-wait>8)throw new TimeoutException("Diagnostic collapse did not settle");yield return null;}}}
  // Collapse must leave at least one settled chunk, and the clip must still be running so the
  // collapse falls inside it.
  Mark("collapsed",true);yield return new WaitForEndOfFrame();Capture("04-collapsed.png");if(scene.Layered.Model.SettledChunks<1)throw new InvalidOperationException("No actual structure collapse observed");if(!clipRunning)throw new InvalidOperationException("Finite clip ended before collapse; no complete clip coverage");Mark("exposed-after-collapse",true);yield return new WaitForEndOfFrame();Capture("05-exposed-after-collapse.png");
   yield return new WaitForSecondsRealtime(1f);menu.Rematch();yield return null;yield return null;yield return null;
   // Wind alternates -4 and 4 at 35 degrees: shots give low-left, low-right, high-left,
   // high-right. After 40 ms the shell must still be flying with ShotWind equal to the solar
   // acceleration for that level.
   for(int shot=0;shot<4;shot++){int wind=shot%2==0?-4:4;duel.SetWindLevel(wind);bool fired=false;Action attack=()=>{duel.SetAim(35,100);fired=duel.Fire();};if(duel.IsComputerTurn)duel.ComputerAction(duel.MatchId,duel.TurnNumber,duel.ActionVersion,attack);else{duel.SelectInputOwner(duel.ActiveOwner);attack();}if(!fired)throw new InvalidOperationException("Wind proof shot refused");yield return new WaitForSecondsRealtime(.04f);string marker="wind-"+(shot<2?"low":"high")+(wind<0?"-left":"-right");if(!duel.IsFlying||duel.ShotWind!=MM2SolarWind.Acceleration(wind))throw new InvalidOperationException("Wind flight state mismatch");Mark(marker,false);yield return new WaitForEndOfFrame();Capture(marker+".png");float wait=Time.realtimeSinceStartup;while(duel.IsFlying||duel.Phase=="Settling"){if(Time.realtimeSinceStartup-wait>8)throw new TimeoutException("Wind flight/settling timeout");yield return null;}}
  // Every new game reconstructs terrain; the previous match has no persistence.
  menu.Rematch();yield return null;yield return null;yield return null;if(scene.Layered.Model.RemovedCells!=0||scene.Layered.Model.FallingCount!=0)throw new InvalidOperationException("Rematch retained damage");Mark("rematch-clean",false);
  // Starts the other preset directly, without a rematch, and requires its model to begin
  // undamaged.
  menu.SelectTrial(preset==MM2LayeredPreset.TwoLevels?MM2LayeredPreset.ShelteredOutposts:MM2LayeredPreset.TwoLevels);if(!menu.StartPair())throw new InvalidOperationException("Switch failed");yield return null;yield return null;if(scene.Layered.Model.RemovedCells!=0||scene.Layered.Model.FallingCount!=0)throw new InvalidOperationException("Switch retained damage");Mark("switch-clean",false);
  // Selecting None must leave no layered scene or duel model behind.
  menu.SelectTrial(MM2LayeredPreset.None);if(!menu.StartPair())throw new InvalidOperationException("Original terrain restoration failed");yield return null;if(scene.Layered!=null||duel.LayeredModel!=null)throw new InvalidOperationException("Layered collision leaked into original terrain");Mark("original-clean",false);
  while(clipRunning)yield return null;
  // COMPLETE.json is written only after the clip has ended; self-exit uses code 0 here and 2 in
  // Fail.
  Mark("complete",false);finished=true;RestorePreference();File.WriteAllText(Path.Combine(output,"COMPLETE.json"),"{\"capture_completed\":true,\"native_acceptance\":false,\"review_required\":true}");Debug.Log("MM2_LAYERED_PROOF_COMPLETE native_acceptance=false");if(Array.IndexOf(Environment.GetCommandLineArgs(),"--mm2-layered-self-exit")>=0)Application.Quit(0);}
 /// <summary>
 /// Stops on finish, after clipDuration seconds, or at 360 frames; 30 s at 8 fps gives about 240. A
 /// capture error goes to Fail, which ends the loop.
 /// </summary>
 IEnumerator Clip(){while(!finished&&Time.realtimeSinceStartup-clipStarted<clipDuration&&frame<360){yield return new WaitForEndOfFrame();try{Capture("clip-"+frame.ToString("D4")+".png");File.AppendAllText(Path.Combine(output,"clip-times.csv"),frame+","+(Time.realtimeSinceStartup-started).ToString("R",CultureInfo.InvariantCulture)+"\n");}catch(Exception e){Fail(e);}frame++;yield return new WaitForSecondsRealtime(1f/fps);}clipRunning=false;}
 /// <summary>
 /// The texture is destroyed in finally so a failed write does not leak it.
 /// </summary>
 void Capture(string name){var texture=ScreenCapture.CaptureScreenshotAsTexture();try{File.WriteAllBytes(Path.Combine(output,name),texture.EncodeToPNG());}finally{Destroy(texture);}}
 /// <summary>
 /// Traces 10 and 15 degree zero-wind shots from each living unit below TeamSize; dead units are
 /// moved far off so they cannot block. A hit on side 1 sets left for even shooter indices and
 /// right for odd ones; both must be set.
 /// </summary>
 bool BothFloorsExposed(){bool left=false,right=false;Vector2[]obstacles=new Vector2[duel.UnitCount];for(int i=0;i<obstacles.Length;i++)obstacles[i]=duel.Living(i)?(Vector2)duel.CarrierPosition(i):new Vector2(-10000,-10000);for(int i=0;i<duel.TeamSize;i++)if(duel.Living(i))foreach(float angle in new[]{10f,15f}){var origin=MM2LayeredFlight.Muzzle(scene.Layered.Model,obstacles[i],angle,1);var result=MM2LayeredFlight.Trace(scene.Layered.Model,origin,MM2Ballistics.Launch(angle,100,1),0,obstacles);if(result.Unit>=0&&duel.SideOf(result.Unit)==1){if(i%2==0)left=true;else right=true;}}return left&&right;}
 /// <summary>
 /// The mesh is synced first so the recorded mesh revision matches the model state being captured.
 /// </summary>
 void Mark(string marker,bool diagnostic){if(scene.Layered!=null)scene.Layered.SyncMesh();var fact=new Fact{marker=marker,diagnostic=diagnostic,preset=scene.Layered==null?"None":scene.Layered.Preset.ToString(),seconds=Time.realtimeSinceStartup-started,units=duel.UnitCount,people=duel.HumanCount,turn=duel.TurnNumber,shots=duel.ShotsFired,x=new float[duel.UnitCount],y=new float[duel.UnitCount],hp=new float[duel.UnitCount],floor=new int[duel.UnitCount],owner=new int[duel.UnitCount],alive=new bool[duel.UnitCount],grounded=new bool[duel.UnitCount]};fact.windLevel=duel.WindLevel;fact.shotWind=duel.ShotWind;fact.shotWindTurn=duel.ShotWindTurn;fact.launchSpeed=duel.LastLaunchVelocity.magnitude;if(scene.Layered!=null){fact.removedCells=scene.Layered.Model.RemovedCells;fact.fallingChunks=scene.Layered.Model.FallingCount;fact.meshRevision=scene.Layered.MeshRevision;fact.modelRevision=scene.Layered.Model.Revision;}for(int i=0;i<duel.UnitCount;i++){var p=duel.CarrierPosition(i);fact.x[i]=p.x;fact.y[i]=p.y;fact.hp[i]=duel.Health(i);fact.floor[i]=duel.FloorOf(i);fact.owner[i]=duel.OwnerOf(i);fact.alive[i]=duel.Living(i);fact.grounded[i]=duel.UnitGrounded(i);}File.WriteAllText(Path.Combine(output,marker+".json"),JsonUtility.ToJson(fact,true));events.Add(marker);Debug.Log("MM2_LAYERED_MARK "+marker+" diagnostic="+diagnostic);}
 void RestorePreference(){if(hadArenaPreference)PlayerPrefs.SetString("Moonmail2.Arena.v1",originalArenaPreference);else PlayerPrefs.DeleteKey("Moonmail2.Arena.v1");PlayerPrefs.Save();}
 /// <summary>
 /// Returns at once if already finished, so only the first failure is logged and written.
 /// </summary>
 void Fail(Exception e){if(finished)return;finished=true;clipRunning=false;Debug.LogError("MM2_LAYERED_PROOF_FAIL "+e);try{if(!string.IsNullOrEmpty(output))File.WriteAllText(Path.Combine(output,"FAILED.txt"),e.ToString());if(menu!=null)RestorePreference();}catch(Exception restore){Debug.LogError(restore);}if(Array.IndexOf(Environment.GetCommandLineArgs(),"--mm2-layered-self-exit")>=0)Application.Quit(2);}
}}
