/*
 * Records input-gesture and frame-timing samples into a preallocated ring and counters, but only
 * when a command-line flag enables it. GestureBegin opens a gesture; polls, GUI events, applied
 * values and guide updates are then recorded, mostly only while a gesture is held, and GestureEnd
 * closes it. Update measures every frame interval into quarter-millisecond histograms and flushes
 * once the configured seconds have passed since the first gesture, provided no gesture is held;
 * quitting also flushes. Flush writes one summary line and the samples in batches to the Unity
 * log, after which recording and later flushes stop.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Opt-in high-resolution timings and sample bytes only.  The ring
    /// is allocated at startup and flushed once.</summary>
    [DisallowMultipleComponent, DefaultExecutionOrder(-32000)]
    public sealed class MM2ControlTelemetry : MonoBehaviour
    {
        public const string Flag="--mm2-control-telemetry";
        public const string SecondsFlag="--mm2-control-telemetry-seconds";
        /// <summary>
        /// Each kind code indexes Names, so the two lists must stay in the same order.
        /// </summary>
        public const byte Begin=1, Poll=2, PollApplied=3, GuiDrag=4, GuiApplied=5,
            GuiDuplicate=6, Up=7, Recovery=8, Cancel=9, Guide=10, Frame=11,
            TouchApplied=12, ProbeApplied=13, GuiDown=14, DeviceApplied=15;
        static readonly string[] Names={"?","begin","poll","poll-apply","gui-drag","gui-apply","gui-dup","up","recover","cancel","guide","frame","touch-apply","probe-apply","gui-down","device-apply"};
        static readonly double TickMs=1000d/Stopwatch.Frequency;
        /// <summary>
        /// 200 bins of 0.25 ms cover 0–50 ms; longer frames fall into the last bin.
        /// </summary>
        public const int Capacity=4096, Bins=200;
        public struct Sample { public byte kind,flags; public int frame; public double ms; public float x,y,angle,power,extra; }
        readonly Sample[] ring=new Sample[Capacity];
        readonly int[] frameBins=new int[Bins],heldFrameBins=new int[Bins];
        int count,head,gestures,aba,sourceFlips,appliedAfterGuide,gc0Start=-1,guiDuplicates;
        long totalRecorded,frames,heldFrames;
        double lastFrameMs=-1,maxFrameMs,maxHeldFrameMs,maxGuideAgeMs,sumGuideAgeMs,firstGestureMs=-1,lastAppliedMs=-1;
        int guideAgeCount,lastSource;
        int lastLateFrame=-1;
        /// <summary>
        /// ax,ay and bx,by are the previous two distinct applied positions; NaN never compares
        /// equal, so the first applies of a gesture cannot count as a reversal.
        /// </summary>
        float ax=float.NaN,ay=float.NaN,bx=float.NaN,by=float.NaN,lastPollX=float.NaN,lastPollY=float.NaN;
        float flushSeconds=20f;
        bool flushed,held;
        long memoryStart;

        public bool Enabled { get; private set; }
        public static double Now() { return Stopwatch.GetTimestamp()*TickMs; }
        public int Recorded => count;
        public int AbaReversals => aba;
        public int AppliedAfterGuide => appliedAfterGuide;

        void Awake()
        {
            var a=Environment.GetCommandLineArgs();
            // The launch-check flag also turns telemetry on.
            Enabled=Array.IndexOf(a,Flag)>=0
                || Array.IndexOf(a,"--mm2-drag-launch-checks")>=0;
            int s=Array.IndexOf(a,SecondsFlag); float seconds;
            // The seconds value is parsed with the invariant culture and clamped to 5–120;
            // anything unparsable keeps the 20 s default.
            if (s>=0&&s+1<a.Length&&float.TryParse(a[s+1],NumberStyles.Float,CultureInfo.InvariantCulture,out seconds))
                flushSeconds=Mathf.Clamp(seconds,5f,120f);
        }
        internal void ForceEnable() { Enabled=true; }
        void Update()
        {
            if(!Enabled||flushed) return;
            double now=Now();
            // The first enabled frame only sets the timestamp, so intervals are counted from the
            // second frame.
            if(lastFrameMs>=0)
            {
                double ft=now-lastFrameMs;
                frames++; frameBins[Bin(ft)]++; if(ft>maxFrameMs)maxFrameMs=ft;
                if(held)
                {
                    heldFrames++; heldFrameBins[Bin(ft)]++;
                    if(ft>maxHeldFrameMs)maxHeldFrameMs=ft;
                    Record(Frame,0,0,0,0,0,(float)ft);
                }
            }
            lastFrameMs=now;
            // The timer flush waits until no gesture is held.
            if(firstGestureMs>=0&&!held&&now-firstGestureMs>flushSeconds*1000d)
                Flush("timer");
        }
        void OnApplicationQuit() { if(Enabled&&!flushed&&count>0) Flush("quit"); }
        /// <summary>
        /// For example, 16.7 ms gives bin 66, and any interval of 49.75 ms or more gives bin 199.
        /// </summary>
        static int Bin(double ms){ return Math.Min(Bins-1,Math.Max(0,(int)(ms*4))); }

        void Record(byte kind,byte flags,float x,float y,float angle,float power,float extra)
        {
            if(!Enabled||flushed) return;
            // Writes in place at head; once 4096 samples exist, each new one overwrites the
            // oldest.
            ref Sample s=ref ring[head];
            s.kind=kind;s.flags=flags;s.frame=Time.frameCount;s.ms=Now();
            s.x=x;s.y=y;s.angle=angle;s.power=power;s.extra=extra;
            // totalRecorded counts every record, including overwritten ones. The summary shows
            // samples as count/totalRecorded.
            head=(head+1)%Capacity; if(count<Capacity)count++; totalRecorded++;
        }

        public void GestureBegin(float x,float y,float body,bool synthetic)
        {
            if(!Enabled||flushed) return;
            gestures++; held=true;
            // The first gesture records GC and memory baselines for the summary's deltas.
            if(firstGestureMs<0){firstGestureMs=Now();gc0Start=GC.CollectionCount(0);memoryStart=GC.GetTotalMemory(false);}
            // Reversal and source tracking restart with each gesture.
            ax=ay=bx=by=float.NaN;lastSource=0;
            Record(Begin,(byte)(synthetic?1:0),x,y,0,0,body);
        }
        public void GestureEnd(byte kind,float x,float y,float angle,float power,bool synthetic)
        {
            if(!Enabled||flushed||!held) return;
            held=false;Record(kind,(byte)(synthetic?1:0),x,y,angle,power,0);
        }
        public void PollSeen(float x,float y,bool synthetic)
        {
            // Consecutive polls at the same position are recorded once; the last position is kept
            // across gestures.
            if(!Enabled||!held||x==lastPollX&&y==lastPollY) return;
            lastPollX=x;lastPollY=y;Record(Poll,(byte)(synthetic?1:0),x,y,0,0,1);
        }
        // With telemetry off every call remains an immediate return.
        public void GuiEvent(byte kind,float x,float y)
        {
            // GuiDown is the only kind accepted while no gesture is held. Flag 2 marks events that
            // arrive after GuideLate has already run in this frame.
            if(!Enabled||(!held&&kind!=GuiDown)) return;
            if(kind==GuiDuplicate) guiDuplicates++;
            Record(kind,(byte)(lastLateFrame==Time.frameCount?2:0),x,y,0,0,0);
        }
        public void Applied(byte kind,float x,float y,float angle,float power,bool synthetic)
        {
            if(!Enabled||!held) return;
            bool after=lastLateFrame==Time.frameCount;
            if(after) appliedAfterGuide++;
            // A change of applying source within a gesture counts as a flip.
            if(lastSource!=0&&lastSource!=kind) sourceFlips++;
            lastSource=kind;
            if(x!=bx||y!=by)
            {
                // Trace: applying A, then B, then A: the third call finds ax,ay = A and counts one
                // reversal.
                if(x==ax&&y==ay) aba++;
                ax=bx;ay=by;bx=x;by=y;
            }
            lastAppliedMs=Now();
            Record(kind,(byte)(( synthetic?1:0)|(after?2:0)),x,y,angle,power,0);
        }
        public void GuideLate(bool retraced,long costTicks,int visible,Vector2 velocity)
        {
            if(!Enabled||flushed) return;
            // The frame is marked even when nothing is recorded, so later events in the same frame
            // carry the after-guide flag.
            lastLateFrame=Time.frameCount;
            if(!held||!retraced) return;
            // Age since the last applied value, or -1 if there was none; -1 is recorded but kept
            // out of the mean and maximum.
            double now=Now(),age=lastAppliedMs<0?-1:now-lastAppliedMs;
            if(age>=0){guideAgeCount++;sumGuideAgeMs+=age;if(age>maxGuideAgeMs)maxGuideAgeMs=age;}
            // Guide samples reuse the fields: velocity as x,y, the visible count as angle, the age
            // as power and the cost converted to microseconds as extra.
            Record(Guide,4,velocity.x,velocity.y,visible,(float)age,
                (float)(costTicks*TickMs*1000d));
        }
        /// <summary>
        /// Returns the upper edge of the first bin where the running count reaches ceil(total·q);
        /// for example, 100 frames at q = 0.9 needs 90, and reaching it in bin 66 reports 16.75 ms.
        /// </summary>
        static double Percentile(int[] bins,long total,double q)
        {
            if(total<=0)return 0;
            long target=(long)Math.Ceiling(total*q),seen=0;
            for(int i=0;i<bins.Length;i++){seen+=bins[i];if(seen>=target)return (i+1)*(50d/Bins);}
            return 50;
        }
        public string Summary()
        {
            var b=new StringBuilder(256);
            b.Append("gestures=").Append(gestures).Append(" frames=").Append(frames)
             .Append(" frameMs p50=").Append(Percentile(frameBins,frames,.5).ToString("0.00"))
             .Append(" p90=").Append(Percentile(frameBins,frames,.9).ToString("0.00"))
             .Append(" p99=").Append(Percentile(frameBins,frames,.99).ToString("0.00"))
             .Append(" max=").Append(maxFrameMs.ToString("0.0"))
             .Append(" heldFrames=").Append(heldFrames)
             .Append(" heldP50=").Append(Percentile(heldFrameBins,heldFrames,.5).ToString("0.00"))
             .Append(" heldP99=").Append(Percentile(heldFrameBins,heldFrames,.99).ToString("0.00"))
             .Append(" heldMax=").Append(maxHeldFrameMs.ToString("0.0"))
             .Append(" guideAgeMeanMs=").Append((guideAgeCount>0?sumGuideAgeMs/guideAgeCount:0).ToString("0.00"))
             .Append(" guideAgeMaxMs=").Append(maxGuideAgeMs.ToString("0.00"))
             .Append(" appliedAfterGuide=").Append(appliedAfterGuide)
             .Append(" aba=").Append(aba).Append(" sourceFlips=").Append(sourceFlips)
             .Append(" guiDup=").Append(guiDuplicates);
            // Before any gesture, the GC and memory deltas read 0.
            b.Append(" gc0=").Append(gc0Start<0?0:GC.CollectionCount(0)-gc0Start)
             .Append(" monoDeltaKB=").Append(gc0Start<0?0:(GC.GetTotalMemory(false)-memoryStart)/1024)
             .Append(" vsync=").Append(QualitySettings.vSyncCount)
             .Append(" target=").Append(Application.targetFrameRate)
             .Append(" queued=").Append(QualitySettings.maxQueuedFrames)
             .Append(" refresh=").Append(Screen.currentResolution.refreshRateRatio.value.ToString("0.##"))
             .Append(" screen=").Append(Screen.width).Append('x').Append(Screen.height)
             .Append(" samples=").Append(count).Append('/').Append(totalRecorded);
            return b.ToString();
        }
        public void Flush(string reason)
        {
            // flushed is set before logging, so a second flush or any later record does nothing.
            if(flushed) return; flushed=true;
            Log("MM2_CONTROL_TELEMETRY v1 reason="+reason+" "+Summary());
            Log("MM2_CONTROL_TELEMETRY_FORMAT kind,frame,ms,x,y,angle,power,extra,flags (flags 1=synthetic 2=after-guide-LateUpdate 4=retraced; guide: x,y=velocity angle=dashes power=ageMs extra=costUs; frame: extra=frameMs)");
            // first is the oldest sample: with head 10 and a full ring it is 10, and with head 10
            // and count 10 it is 0.
            var b=new StringBuilder(8192); int first=(head-count+Capacity)%Capacity; int inBatch=0;
            // Times are printed relative to the oldest kept sample.
            double t0=count>0?ring[first].ms:0;
            for(int n=0;n<count;n++)
            {
                Sample s=ring[(first+n)%Capacity];
                // An out-of-range kind prints as "?".
                b.Append(Names[s.kind<Names.Length?s.kind:0]).Append(',').Append(s.frame)
                 .Append(',').Append((s.ms-t0).ToString("0.000",CultureInfo.InvariantCulture)).Append(',')
                 .Append(s.x.ToString("0.#",CultureInfo.InvariantCulture)).Append(',').Append(s.y.ToString("0.#",CultureInfo.InvariantCulture))
                 .Append(',').Append(s.angle.ToString("0.##",CultureInfo.InvariantCulture)).Append(',')
                 .Append(s.power.ToString("0.##",CultureInfo.InvariantCulture)).Append(',').Append(s.extra.ToString("0.###",CultureInfo.InvariantCulture))
                 .Append(',').Append(s.flags).Append(';');
                // Samples go out 128 per log line to keep each line bounded.
                if(++inBatch==128)
                { Log("MM2_CONTROL_TELEMETRY_SAMPLES "+b.ToString());b.Length=0;inBatch=0; }
            }
            if(inBatch>0) Log("MM2_CONTROL_TELEMETRY_SAMPLES "+b.ToString());
            Log("MM2_CONTROL_TELEMETRY_END");
        }
        /// <summary>
        /// Logged without a stack trace to keep the output to the data lines.
        /// </summary>
        static void Log(string line) { UnityEngine.Debug.LogFormat(LogType.Log,
            LogOption.NoStacktrace,null,"{0}",line); }
    }
}
