/*
 * Turns mouse and touch drags on an MM2Duel into a pull-to-aim launch. Mouse edges come from Input
 * System events and a once-per-LateUpdate poll, both recorded into a DragPointerTimeline.
 * LateUpdate then drains that timeline through Step, which drives MM2PullGesture and acts on its
 * Began, Tracked, Fired, Cancelled or Rejected result. Moves are coalesced and applied to the duel
 * at most once per frame by FlushLive and ApplyLive. Touches, read through the legacy Input API,
 * take over from the mouse and suppress it until released. Every cancel path restores the
 * pre-press aim unless something else has changed it since.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Moonmail2.Original;

namespace Moonmail2 {
  // Listener-local pointer-edge timeline; queued events keep their native device order. Telemetry never feeds back.
  [DisallowMultipleComponent]
  [DefaultExecutionOrder(32000)]
  public sealed class MM2DragLaunch : MonoBehaviour {
    public readonly MM2PullGesture Gesture=new MM2PullGesture();
    readonly DragPointerTimeline timeline=new DragPointerTimeline();
    MM2Duel duel;
    MM2OriginalDragFeedback feedback;
    MM2ControlTelemetry telemetry;
    MM2Hud hud;
    Mouse timelineMouse;
    Camera pressCamera;
    Rect pressRect;
    int pressWidth=0,pressHeight=0;
    bool focused=false,paused=false,restorePending=false,probeHeld=false,subscribed=false,suppressMouse=false;
    /// <summary>
    /// Counts enabled instances sharing the global merging setting; the first one saves the
    /// original value and the last one to unsubscribe puts it back.
    /// </summary>
    static int backendOwners=0;
    static bool savedEventMerging=false;
    /// <summary>
    /// blockedFrame holds the frame of the last Cancel, so Allowed refuses for the rest of that
    /// frame and drained events cannot restart a pull immediately.
    /// </summary>
    int savedMatch,savedTurn,blockedFrame=-1;
    /// <summary>
    /// saved is the aim captured just before the press; live is the aim after the last live
    /// application, which TryRestore compares against to detect outside changes.
    /// </summary>
    MM2Duel.AimSnapshot saved,live;
    public string FeedbackState{get;private set;}="idle";
    internal int RenderedArcPoints => feedback==null?0:feedback.RenderedArcPoints;
    internal int PreviewPoints => feedback==null?0:feedback.Points;
    internal bool PullVisible => feedback!=null && feedback.PullVisible;
    internal MM2ControlTelemetry Telemetry => telemetry;
    public int DeviceSamples{get;private set;}
    public string LastCancellation{get;private set;}
    /// <summary>
    /// Both outputs are zeroed first, so callers get defined values even when feedback is null.
    /// </summary>
    internal bool TryFeedbackEndpoints(out Vector3 from,out Vector3 to){ from=to=Vector3.zero; return feedback!=null && feedback.TryEndpoints(out from,out to); }

    internal string BeginRejection{get;private set;}
    public bool PullHeld=>Gesture.Held && duel!=null && duel.PointerAimHeld;
    public bool PullArmed=>PullHeld && Gesture.Armed && duel.PointerAimArmed;
    public bool PullPaused=>paused || !focused;
    /// <summary>
    /// A Pointer of -1 means the mouse; any other value is a touch finger id.
    /// </summary>
    public bool PullIsTouch=>PullHeld && Gesture.Pointer!=-1;
    public bool CancelShotVisible=>PullIsTouch;
    public int CancelShotPresses{get;private set;}
    public int CancelShotSide{get;private set;}=1;
    /// <summary>
    /// int.MinValue means no finger; otherwise this finger pressed the cancel button and
    /// ReadTouches skips it until it ends or is cancelled.
    /// </summary>
    int cancelFinger=int.MinValue;
    public int UserCancels{get;private set;}
    public Rect CancelShotRect(in MM2CarrierOverlay.Layout l)=>MM2CancelShot.Place(in l,CancelShotSide);
    /// <summary>
    /// Converts both the camera pixel rect and the tapped pixel into overlay logical space with the
    /// same scale, then tests the pixel against the hit area of the placed button.
    /// </summary>
    public bool CancelShotHit(Vector2 pixel){
      if(!CancelShotVisible || duel==null || duel.ArenaCamera==null) return false;
      float scale=MM2CarrierOverlay.Scale(Screen.width,Screen.height);
      var l=MM2CarrierOverlay.Compute(MM2CarrierOverlay.ToLogical(duel.ArenaCamera.pixelRect,Screen.height,scale));
      return MM2CancelShot.Hit(CancelShotRect(in l)).Contains(MM2CarrierOverlay.ToLogical(pixel,Screen.height,scale));
    }
    // Cancels the current pull. Returns whether a pull was in progress (nothing to cancel otherwise).
    public bool CancelPull(string reason){ bool was=Gesture.Held; Cancel(reason); if(was) UserCancels++; return was; }
    /// <summary>
    /// Only a newly began touch from a finger other than the pulling one counts, and only during a
    /// touch pull, so a mouse pull cannot be cancelled this way.
    /// </summary>
    bool TouchCancelsShot(int finger,Vector2 pixel,bool began){
      if(!began || !Gesture.Held || Gesture.Pointer==-1 || finger==Gesture.Pointer || !CancelShotHit(pixel)) return false;
      CancelShotPresses++; cancelFinger=finger; CancelPull("cancel-button"); return true;
    }
    // Meter reading derived from the same pull state the launcher uses.
    public MM2PowerMeter.Reading PowerReading {
      get {
        // With no duel, the meter is evaluated as not held, with a native strength of -1 and the
        // final blocking flag set.
        if(duel==null) return MM2PowerMeter.Evaluate(false,false,-1f,0f,false,false,false,false,true,false);
        float native=duel.DragStrength;
        // A negative DragStrength means there is no native reading, so power comes from
        // duel.Power; for example, Power 55 gives InverseLerp(10,100,55) = 0.5.
        float power=native>=0f?native:Mathf.InverseLerp(10f,100f,duel.Power);
        return MM2PowerMeter.Evaluate(PullHeld,PullArmed,native,power,duel.CanAct,duel.IsComputerTurn,duel.IsFlying,
                                      duel.Phase=="Settling",duel.IsFinished,PullPaused||duel.MenuOpen||duel.InputBlocked);
      }
    }
    void Awake(){
      duel=GetComponent<MM2Duel>();
      feedback=new MM2OriginalDragFeedback(transform,duel);
      telemetry=GetComponent<MM2ControlTelemetry>();
      if(telemetry==null) telemetry=gameObject.AddComponent<MM2ControlTelemetry>();
      // Converts a 48-point touch floor to pixels when the touch profile is active, and uses zero
      // otherwise.
      DragAim.TouchFloorPixels=MM2TouchProfile.Active?48f*MM2TouchProfile.PixelsPerPoint:0f;
    }
    void OnEnable(){
      focused=Application.isFocused;
      // Post-increment means only the instance that takes the count from 0 to 1 saves the setting.
      if(backendOwners++==0) savedEventMerging=InputSystem.settings.disableRedundantEventsMerging;
      // Merging is turned off so every state event reaches OnInputEvent and no short button edge
      // is folded away.
      InputSystem.settings.disableRedundantEventsMerging=true;
      InputSystem.onEvent+=OnInputEvent; subscribed=true;
      // Seeds the timeline with the current device state, so the first event is compared against a
      // real baseline.
      ResyncTimeline(Mouse.current);
    }
    /// <summary>
    /// The subscribed flag stops OnDisable followed by OnDestroy from decrementing the owner count
    /// twice.
    /// </summary>
    void Unsubscribe(){
      if(!subscribed) return;
      InputSystem.onEvent-=OnInputEvent; subscribed=false;
      if(--backendOwners==0) InputSystem.settings.disableRedundantEventsMerging=savedEventMerging;
    }
    void ResyncTimeline(Mouse mouse){
      timeline.Clear(); timelineMouse=mouse;
      if(mouse!=null) timeline.Sync(mouse.position.ReadValue(),mouse.leftButton.isPressed,mouse.rightButton.isPressed);
      else timeline.Sync(Vector2.zero,false,false);
    }
    void OnInputEvent(InputEventPtr eventPtr,InputDevice device){
      // Events are ignored if they come from any mouse other than the current and timeline one, or
      // arrive while unfocused, paused or under touch suppression.
      if(!(device is Mouse mouse) || mouse!=Mouse.current || mouse!=timelineMouse || !focused || paused || suppressMouse) return;
      if(!eventPtr.IsA<StateEvent>() && !eventPtr.IsA<DeltaStateEvent>()) return;
      // Starts from the timeline's last known state, so controls missing from a delta event keep
      // their previous values.
      Vector2 position=timeline.Position; bool left=timeline.Left,right=timeline.Right;
      if(mouse.position.ReadValueFromEvent(eventPtr,out Vector2 p)) position=p;
      // A button counts as pressed once its value reaches the control's press point.
      if(mouse.leftButton.ReadValueFromEvent(eventPtr,out float l)) left=l>=mouse.leftButton.pressPointOrDefault;
      if(mouse.rightButton.ReadValueFromEvent(eventPtr,out float r)) right=r>=mouse.rightButton.pressPointOrDefault;
      timeline.Observe(position,left,right);
      DeviceSamples++;
    }
    /// <summary>
    /// The strict comparison blocks the whole frame in which Cancel ran.
    /// </summary>
    bool Allowed()=>Time.frameCount>blockedFrame && focused && Application.isFocused && !paused && duel!=null && duel.isActiveAndEnabled && duel.CanAct;
    DragAimFrame Frame(){
      // On touch, the broad grab zone is a quarter of the screen width; otherwise it is zero.
      DragAim.BroadGrabPixels=MM2TouchProfile.Active?0.25f*Screen.width:0f;
      var f=new DragAimFrame{Window=new Rect(0,0,Screen.width,Screen.height),
        StartAngle=duel==null?45f:duel.AimDegrees,StartPower=duel==null?80f:duel.Power};
      // Latched gestures look the anchor up again by the latched unit and offset. Otherwise a
      // fresh anchor is sought only when no latched hold is active, and AnchorAvailable stays
      // false if neither lookup succeeds.
      if(duel!=null) f.AnchorAvailable=Gesture.UsesLatch(duel.ActivePlayer)?duel.TryHeldDragAnchor(Gesture.AnchorUnit,Gesture.AnchorOffset,out f.Anchor,out f.BodyPixels,out f.Facing):((!Gesture.Held || !Gesture.AnchorLatched) && duel.TryDragAnchor(out f.Anchor,out f.BodyPixels,out f.Facing));
      // A held gesture is cancelled with the reason "gate" when input is not allowed, or
      // "viewport" when the arena camera or its pixel rect differs from the one captured at press.
      if(!Allowed()) f.HoldCancel="gate";
      else if(Gesture.Held && (duel.ArenaCamera!=pressCamera || pressCamera==null || !pressCamera.pixelRect.Equals(pressRect))) f.HoldCancel="viewport";
      f.Context=duel==null?-1:duel.ActionVersion;
      return f;
    }
    /// <summary>
    /// A press counts only inside the arena camera rect, with no IMGUI control hot, and where the
    /// HUD (looked up once, lazily) does not own the point.
    /// </summary>
    bool AllowsPress(Vector2 p){
      if(hud==null && duel!=null) hud=duel.GetComponent<MM2Hud>();
      return duel!=null && duel.ArenaCamera!=null && duel.ArenaCamera.pixelRect.Contains(p) && GUIUtility.hotControl==0 && (hud==null || !hud.OwnsPointer(p));
    }
    void Step(int id,DragPointerEvent edge,bool synthetic){
      // Any non-move edge first applies the pending coalesced move, so the position update lands
      // before the button change.
      if(edge.Edge!=DragPointerEdge.Move) FlushLive();
      // A mouse left press while the right button is held is refused before the gesture sees it.
      if(id==-1 && edge.Edge==DragPointerEdge.LeftDown && !Gesture.Held && timeline.Right) { BeginRejection="right-held"; return; }
      var frame=Frame();
      // The held gesture is checked against the current match, turn, action version and screen
      // size before applying the edge; a mismatch ends it as a cancel.
      if(Gesture.Held && !Gesture.Validate(Allowed(),duel.MatchId,duel.TurnNumber,duel.ActionVersion,Screen.width,Screen.height)) { EndCancel(synthetic); return; }
      // Captured before Apply so that Began can store the aim as it was before this press.
      var previous=duel==null?default(MM2Duel.AimSnapshot):duel.CaptureAim();
      DragAimStep result=Gesture.Apply(id,edge,frame,AllowsPress(edge.Position),duel==null?-1:duel.MatchId,duel==null?-1:duel.TurnNumber,duel==null?-1:duel.ActionVersion,Screen.width,Screen.height);
      switch(result){
        case DragAimStep.Began:
          // Clearing restorePending keeps a restore left from an earlier pull from overwriting the
          // new one.
          saved=previous; savedMatch=duel.MatchId; savedTurn=duel.TurnNumber; restorePending=false;
          // The cancel button's side follows the anchor x when an anchor exists, and the press x
          // otherwise.
          CancelShotSide=MM2CancelShot.SideFor(frame.AnchorAvailable?frame.Anchor.x:edge.Position.x,Screen.width);
          pressCamera=duel.ArenaCamera; pressRect=pressCamera.pixelRect; pressWidth=Screen.width; pressHeight=Screen.height; BeginRejection=null;
          LastCancellation=null; feedback.Clear();
          if(duel.TryLatchDragAnchor(frame.Anchor,out int latchedUnit,out Vector3 latchedOffset)) Gesture.LatchAnchor(latchedUnit,latchedOffset);
          duel.PointerAimHeld=true; duel.PointerAimArmed=false;
          telemetry.GestureBegin(edge.Position.x,edge.Position.y,frame.BodyPixels,synthetic);
          ApplyLive(edge.Position,synthetic);
          break;
        case DragAimStep.Tracked:
          // Coalesce: events only record the latest observation;
          // the Original curve runs once per rendered frame on that observation.
          pendingLive=true; pendingLivePosition=edge.Position; pendingLiveSynthetic=synthetic;
          // Only counters move here; the duel is updated later by FlushLive.
          CoalescedMoves++; Gesture.NoteSample();
          break;
        case DragAimStep.Fired:
          pendingLive=false; duel.PointerAimHeld=false; duel.PointerAimArmed=false;
          bool fired=false;
          // The shot fires only if input is still allowed at release; otherwise the release is
          // recorded as a rejected fire and the aim is restored.
          if(Allowed()) { duel.SetOriginalDragAim(Gesture.Angle,Gesture.Power); fired=duel.Fire(); }
          feedback.End(fired); FeedbackState=fired?"fired":"cancelled";
          if(!fired) { RecordCancellation("release-fire-rejected"); Restore(); }
          telemetry.GestureEnd(fired?MM2ControlTelemetry.Up:MM2ControlTelemetry.Cancel,edge.Position.x,edge.Position.y,Gesture.Angle,Gesture.Power,synthetic);
          RecordAggregate(fired?"fired":"fire-rejected"); probeHeld=false;
          break;
        case DragAimStep.Cancelled: EndCancel(synthetic); break;
        case DragAimStep.Rejected: BeginRejection=Gesture.LastReject; break;
      }
    }
    internal int CoalescedMoves{get;private set;}
    internal int LiveApplications{get;private set;}
    MM2Presentation presentation;
    bool launcherDirty;
    /// <summary>
    /// Runs every frame while held, plus once more after release because launcherDirty is still
    /// true from the last held frame.
    /// </summary>
    void SyncLauncher(){
      if((!Gesture.Held && !launcherDirty) || duel==null) return;
      launcherDirty=Gesture.Held;
      if(presentation==null) presentation=GetComponent<MM2Presentation>();
      if(presentation!=null) presentation.SyncActiveLauncher();
    }
    public string LastGestureAggregate{get;private set;}
    void RecordAggregate(string outcome)=>LastGestureAggregate="outcome="+outcome+" samples="+Gesture.GestureSamples+" appliedFrames="+Gesture.GestureAppliedFrames+" maxFold="+Gesture.GestureMaxFold+" anchorLatched="+Gesture.GestureLatched+" frame="+Time.frameCount;
    bool pendingLive,pendingLiveSynthetic; Vector2 pendingLivePosition;
    /// <summary>
    /// A pending move is dropped without being applied if the gesture is no longer held.
    /// </summary>
    void FlushLive(){ if(!pendingLive) return; pendingLive=false; if(Gesture.Held && duel!=null) ApplyLive(pendingLivePosition,pendingLiveSynthetic); }
    void ApplyLive(Vector2 p,bool synthetic){
      pendingLive=false; LiveApplications++; Gesture.NoteApplied();
      // While unarmed, the duel shows the pre-press aim rather than the drag aim.
      if(Gesture.Armed) duel.SetOriginalDragAim(Gesture.Angle,Gesture.Power); else duel.RestoreAim(saved);
      duel.PointerAimArmed=Gesture.Armed;
      // For example, an armed power of 100 or more reports "capped", a lower armed power reports
      // "armed", and an unarmed grab reports "grabbed".
      FeedbackState=!Gesture.Armed?"grabbed":Gesture.Power>=100f?"capped":"armed";
      live=duel.CaptureAim();
      telemetry.Applied(synthetic?MM2ControlTelemetry.ProbeApplied:MM2ControlTelemetry.DeviceApplied,p.x,p.y,Gesture.Angle,Gesture.Power,synthetic);
    }
    /// <summary>
    /// Restoring is deferred: TryRestore is retried every LateUpdate until the duel can act or the
    /// restore is abandoned.
    /// </summary>
    void Restore(){ restorePending=true; TryRestore(); }
    void TryRestore(){
      if(!restorePending || duel==null) return;
      var current=duel.CaptureAim();
      // The restore is abandoned if the match or turn changed, a shot is in flight, the duel is
      // finished, or the aim no longer matches the live snapshot, meaning something else set it.
      if(duel.MatchId!=savedMatch || duel.TurnNumber!=savedTurn || duel.IsFlying || duel.IsFinished || current.angle!=live.angle || current.power!=live.power || current.speed!=live.speed)
      { restorePending=false; return; }
      if(duel.CanAct) { duel.RestoreAim(saved); restorePending=false; }
    }
    /// <summary>
    /// Builds a single diagnostic string comparing state at press with current state.
    /// </summary>
    void RecordCancellation(string reason)=>LastCancellation="reason="+reason+" frame="+Time.frameCount+" timelineDevice="+(timelineMouse==null?-1:timelineMouse.deviceId)+" currentDevice="+(Mouse.current==null?-1:Mouse.current.deviceId)+" focused="+focused+"/"+Application.isFocused+" paused="+paused+" allowed="+Allowed()+" gui="+GUIUtility.hotControl+" match="+savedMatch+"/"+(duel==null?-1:duel.MatchId)+" turn="+savedTurn+"/"+(duel==null?-1:duel.TurnNumber)+" context="+Gesture.Original.Context+"/"+(duel==null?-1:duel.ActionVersion)+" pressScreen="+pressWidth+"x"+pressHeight+" screen="+Screen.width+"x"+Screen.height+" cameraSame="+(duel!=null && duel.ArenaCamera==pressCamera)+" pressRect="+pressRect+" currentRect="+(duel==null || duel.ArenaCamera==null?default(Rect):duel.ArenaCamera.pixelRect);
    /// <summary>
    /// Ends the duel side and telemetry of a cancel. It does not cancel the gesture itself; callers
    /// reach it after the gesture has already ended or call Gesture.Cancel first.
    /// </summary>
    void EndCancel(bool synthetic){ pendingLive=false;
      RecordAggregate("cancel:"+Gesture.LastCancel);
      RecordCancellation(Gesture.LastCancel); feedback.End(false); FeedbackState="cancelled";
      if(duel!=null) { duel.PointerAimHeld=false; duel.PointerAimArmed=false; }
      telemetry.GestureEnd(MM2ControlTelemetry.Cancel,0,0,Gesture.Angle,Gesture.Power,synthetic); Restore(); probeHeld=false;
    }
    /// <summary>
    /// Records the block frame and resyncs the timeline even with no pull held, so stale queued
    /// edges are discarded.
    /// </summary>
    void Cancel(string reason){ blockedFrame=Time.frameCount; if(Gesture.Held) { Gesture.Cancel(reason); EndCancel(false); } ResyncTimeline(Mouse.current); }
    /// <summary>
    /// Resyncing on focus gain as well gives returning input a fresh baseline.
    /// </summary>
    void OnApplicationFocus(bool value){ focused=value; if(!value) Cancel("focus"); ResyncTimeline(Mouse.current); }
    void OnApplicationPause(bool value){ paused=value; if(value) Cancel("pause"); }
    void OnDisable(){ Cancel("disabled"); Unsubscribe(); if(feedback!=null) feedback.Clear(); }
    void OnDestroy(){ Unsubscribe(); if(feedback!=null) feedback.Dispose(); }
    /// <summary>
    /// The non-short-circuit OR checks both input backends every frame.
    /// </summary>
    void Update(){ if((Keyboard.current!=null && Keyboard.current.escapeKey.wasPressedThisFrame) | Input.GetKeyDown(KeyCode.Escape)) CancelPull("escape"); }
    void LateUpdate(){
      // When touch handles the frame, the mouse path is skipped entirely and the cue is shown at a
      // zero position.
      if(ReadTouches()) { FlushLive(); SyncLauncher(); if(Gesture.Held) feedback.Render(Gesture.Original); else feedback.Advance(); feedback.Cue(Frame(),Vector2.zero,MM2TouchProfile.Active && Allowed() && !Gesture.Held); if(duel!=null) duel.RefreshAimGuide(); return; }
      var mouse=Mouse.current;
      // With no usable mouse, any pull is cancelled and the feedback cleared.
      if(mouse==null || !mouse.added || !mouse.enabled) { Cancel("device-unavailable"); feedback.Clear(); if(duel!=null) duel.RefreshAimGuide(); return; }
      if(mouse!=timelineMouse) { Cancel("device-change"); ResyncTimeline(mouse); }
      // Polls the current state as a supplement to the event stream; this is skipped while a probe
      // holds the pull so synthetic state is not overwritten.
      if(!probeHeld) timeline.Observe(mouse.position.ReadValue(),mouse.leftButton.isPressed,mouse.rightButton.isPressed,true);
      if(timeline.Overflowed) Cancel("input-overflow");
      TryRestore();
      if(Gesture.Held) {
        var frame=Frame();
        // Checks run in order: gesture context, session validity, then loss of UI capture, which
        // is ignored during probes.
        if(!Gesture.Validate(Allowed(),duel.MatchId,duel.TurnNumber,duel.ActionVersion,Screen.width,Screen.height)) EndCancel(false);
        else if(Gesture.Session.CancelIfInvalid(frame)) EndCancel(false);
        else if(!probeHeld && GUIUtility.hotControl!=0) Cancel("ui-capture-lost");
      }
      while(timeline.TryTake(out DragPointerEvent e)) Step(-1,e,false);
      FlushLive();
      SyncLauncher();
      if(Gesture.Held) feedback.Render(Gesture.Original); else feedback.Advance();
      feedback.Cue(Frame(),mouse.position.ReadValue(),Allowed() && !Gesture.Held);
      if(duel!=null) duel.RefreshAimGuide();
    }
    /// <summary>
    /// Returns true when the touch path owns this frame and the mouse path must not run.
    /// </summary>
    bool ReadTouches(){
      if(Input.touchCount==0) {
        cancelFinger=int.MinValue;
        if(Gesture.Held && Gesture.Pointer!=-1 && !probeHeld) Cancel("touch-lost");
        // After touches end, suppression continues while the left mouse button still reads
        // pressed, such as from touch-emulated mouse input, and the frame is still claimed when it
        // clears.
        if(suppressMouse) { ResyncTimeline(Mouse.current); if(Mouse.current!=null && Mouse.current.leftButton.isPressed) return true; suppressMouse=false; return true; }
        // With no touches, the frame is claimed only when the touch profile is active and there is
        // no mouse.
        return MM2TouchProfile.Active && Mouse.current==null;
      }
      // Any touch clears queued mouse edges and cancels a mouse-driven pull.
      suppressMouse=true; timeline.Clear(); if(Gesture.Held && Gesture.Pointer==-1) Cancel("touch-takeover");
      // A first pass lets a cancel-button tap end the pull before the pull finger is processed.
      for(int i=0;i<Input.touchCount;i++){ Touch sideTouch=Input.GetTouch(i); if(TouchCancelsShot(sideTouch.fingerId,sideTouch.position,sideTouch.phase==UnityEngine.TouchPhase.Began)) break; }
      bool releaseSeen=false;
      for(int i=0;i<Input.touchCount;i++){
        Touch touch=Input.GetTouch(i);
        if(touch.fingerId==cancelFinger) { if(touch.phase==UnityEngine.TouchPhase.Ended || touch.phase==UnityEngine.TouchPhase.Canceled) cancelFinger=int.MinValue; continue; }
        // A new pull starts only when exactly one touch is down.
        if(touch.phase==UnityEngine.TouchPhase.Began && Input.touchCount==1) Step(touch.fingerId,new DragPointerEvent{Edge=DragPointerEdge.LeftDown,Position=touch.position},false);
        if(Gesture.Held && Gesture.Pointer==touch.fingerId) {
          releaseSeen=true;
          if(touch.phase==UnityEngine.TouchPhase.Canceled) Cancel("touch-cancel");
          else Step(touch.fingerId,new DragPointerEvent{Edge=touch.phase==UnityEngine.TouchPhase.Ended?DragPointerEdge.LeftUp:DragPointerEdge.Move,Position=touch.position},false);
        }
      }
      // If the pulling finger is missing from this frame's touches, the pull is cancelled.
      if(Gesture.Held && !releaseSeen) Cancel("touch-lost");
      return true;
    }
    /// <summary>
    /// Probe phases are 0 for down, 2 for up and 3 for cancel; any other value is treated as a
    /// move.
    /// </summary>
    internal void ProbeTouch(int finger,int phase,Vector2 p){
      if(phase==3) { Cancel("probe"); return; }
      if(phase==0) probeHeld=true;
      Step(finger,new DragPointerEvent{Edge=phase==0?DragPointerEdge.LeftDown:(phase==2?DragPointerEdge.LeftUp:DragPointerEdge.Move),Position=p},true); FlushLive(); if(!Gesture.Held) probeHeld=false; if(Gesture.Held) feedback.Render(Gesture.Original); if(duel!=null) duel.RefreshAimGuide();
    }
    // Second touch during a pull; returns whether it hit the cancel button.
    internal bool ProbeSecondFinger(int finger,Vector2 pixel){ bool hitCancel=TouchCancelsShot(finger,pixel,true); if(!Gesture.Held) probeHeld=false; return hitCancel; }
    /// <summary>
    /// Synthetic right-button edge that keeps the timeline's current left state and drains through
    /// Step.
    /// </summary>
    internal void ProbeRightButton(bool down,Vector2 p){ timeline.Observe(p,timeline.Left,down); while(timeline.TryTake(out DragPointerEvent e)) Step(-1,e,true); FlushLive(); if(!Gesture.Held) probeHeld=false; }
    /// <summary>
    /// Synthetic left-button edge; pressing marks the probe as holding so the LateUpdate poll does
    /// not override it.
    /// </summary>
    internal void ProbeLeftButton(bool down,Vector2 p){ if(down) probeHeld=true; timeline.Observe(p,down,timeline.Right); while(timeline.TryTake(out DragPointerEvent e)) Step(-1,e,true); FlushLive(); if(!Gesture.Held) probeHeld=false; }
    internal void ProbePointer(int phase,Vector2 p,bool validPosition=true){
      if(phase==3) { Cancel("probe"); return; }
      if(phase==4) return;
      if(phase==0) probeHeld=true;
      // Phase 4 is ignored. A release with an invalid position is flagged Reconciled for the
      // gesture.
      Step(-1,new DragPointerEvent{Edge=phase==0?DragPointerEdge.LeftDown:(phase==2?DragPointerEdge.LeftUp:DragPointerEdge.Move),Position=p,Reconciled=phase==2 && !validPosition},true); FlushLive(); if(!Gesture.Held) probeHeld=false; if(Gesture.Held) feedback.Render(Gesture.Original); if(duel!=null) duel.RefreshAimGuide();
    }
  }
}
