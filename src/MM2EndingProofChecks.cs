using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Debug=UnityEngine.Debug;

namespace Moonmail2 {
public static class MM2EndingSupport {
    // Visual floor-edge gap is 3 px (0.083 wu); the footprint contact tolerance only
    // needs to exceed the measured end-of-bed float error (~0.004 wu), so 0.025 keeps a
    // real margin while staying well below any visible edge.
    public const float BalanceSlack=.025f;
    public static bool Balanced(MM2LayeredTerrain model,float x,float y,float halfWidth){
        float l,r;
        // Passes only when the left contact is at or left of x and the right contact at or right
        // of x, within the slack. With x=2, a left contact at 2.02 still passes and one at 2.03
        // does not.
        return model.FootContacts(x,y,halfWidth,out l,out r)&&l<=x+BalanceSlack&&r>=x-BalanceSlack;
    }
    // Balance-checked floor selection shared by the model checks and the live proof: an
    // ending lander owns the highest floor top under its footprint and could stand on an
    // ascender with half the feet in air, so the resting support must be searched for.
    // Climbing: an unbalanced top is always another mesa below, never air, so the move
    // always lands on a new, lower top (~a row of steps). False if no balanced support is found.
    public static bool Find(MM2LayeredTerrain model,float x,float feet,float halfWidth,out MM2LayeredTerrain.Support support){
        // On every false return, support is left at Y=NaN, FloorId=-1.
        support=new MM2LayeredTerrain.Support{Y=float.NaN,FloorId=-1};
        if(model==null||!MM2Ballistics.Finite(x)||!MM2Ballistics.Finite(feet))return false;
        float floor=feet;
        // Each pass steps strictly below the last top, so Rows+2 passes bound the descent even if
        // no balanced top turns up. Running out of passes returns false with the NaN sentinel.
        for(int guard=model.Rows+2;guard-->0;){
            MM2LayeredTerrain.Support candidate;
            // Nothing under the footprint at all ends the search as false, not as the base floor.
            if(!model.SupportBelow(x,floor,halfWidth,0f,out candidate))return false;
            if(Balanced(model,x,candidate.Y,halfWidth)){support=candidate;return true;}
            // Restarting a quarter cell under the unbalanced top keeps SupportBelow from returning
            // that same top again.
            floor=candidate.Y-model.CellSize*.25f;
        }
        return false;
    }
}

public static class MM2FacadeExtent {
    struct Entry { public string id; public int width,height,paddedRows; }
    static readonly Entry[] Entries={
        new Entry{id="lunar-purple",width=3852,height=1412,paddedRows=383},
        new Entry{id="lunar-bauhaus-v2",width=3852,height=1412,paddedRows=416},
        new Entry{id="lunar-brutalist-v2",width=3852,height=1412,paddedRows=471},
        new Entry{id="lunar-copper",width=3762,height=1154,paddedRows=113}
    };
    // PNG truth trumps the (a,b,c) row facts: an importer-capped/downscaled texture breaks
    // the grid and the tile silently degrades to a hard 18-unit wall, so mismatch -> 0.
    public static int PaddedRows(string id,Texture facade){
        if(facade==null)return 0;
        for(int i=0;i<Entries.Length;i++){Entry e=Entries[i];if(e.id!=id)continue;
            // Only an exact width and height match returns the measured rows. Any other size logs
            // a warning and returns 0.
            if(facade.width==e.width&&facade.height==e.height)return e.paddedRows;
            UnityEngine.Debug.LogWarning("MM2 facade extent: "+id+" is "+facade.width+"x"+facade.height+", not the measured "+e.width+"x"+e.height+"; treating it as fully painted.");return 0;}
        // An id not in the table returns 0 without a warning.
        return 0;
    }
    public static float FixedFloorY(int paddedRows,int height){
        // Zero rows or an unknown height falls back to the base floor at -5.
        if(paddedRows<=0||height<=0)return MM2Terrain.FloorY;
        // Example: 383 padded rows of 1412 give -5 + 0.27125*18 = -0.117.
        return MM2Terrain.FloorY+paddedRows/(float)height*18f;
    }
    public static float ProjectedFloorY(float plateLift){
        Vector3 up=MM2TurquoiseComposition.CameraUp,pos=MM2TurquoiseComposition.CameraPosition;
        float artY=plateLift-20f/MM2TurquoiseComposition.PixelsPerUnit-10.217249f;
        float z=pos.y+(artY-(MM2Terrain.FrontZ-pos.z)*up.z)/up.y;
        // Clamped so the projected floor never sits below the -5 base used by the fixed path.
        return Mathf.Max(MM2Terrain.FloorY,z);
    }
    public static float FloorY(MM2ArenaCatalog.Bundle arena,bool projected,float plateLift){
        if(arena==null)return MM2Terrain.FloorY;
        if(projected)return ProjectedFloorY(plateLift);
        return FixedFloorY(PaddedRows(arena.id,arena.facade),arena.facade!=null?arena.facade.height:0);
    }
}

// Ordinary-app fidelity A/B instrumentation. Default behavior is unchanged; the switches
// only exist so both sides of an up-and-down comparison are one flag apart in the SAME
// executable:  --mm2-ab-facade-lod0 (bind the full-resolution Color LOD0) and
// --mm2-ab-post-off (ping-pong OFF, bloom stays as shipped — it is part of the game's look,
// not ordinary assistance).
public static class MM2FidelityChecks {
    public const string Flag="--mm2-fidelity-checks";
    public const int NativePlateWidth=3836,NativePlateHeight=1640,MaxImportSide=4096;
    public const string FacadeLod0Flag="--mm2-ab-facade-lod0",PostOffFlag="--mm2-ab-post-off";
    static int pass,fail;
    /// <summary>
    /// Only an exact standalone argument matches. A flag=value form does not count.
    /// </summary>
    public static bool FacadeLod0Requested(){return Array.IndexOf(Environment.GetCommandLineArgs(),FacadeLod0Flag)>=0;}
    public static bool PostOffRequested(){return Array.IndexOf(Environment.GetCommandLineArgs(),PostOffFlag)>=0;}
    static void Check(bool ok,string name){if(ok){pass++;return;}fail++;Debug.LogError("MM2_FIDELITY_CHECK FAIL "+name);}
    // The world is shown through a viewport with the full backbuffer width and 76% of its
    // height. The backbuffer is injected so Check(...) can evaluate hypotheticals.
    public static Vector2Int WorldViewport(int backbufferWidth,int backbufferHeight){
        // Rounded, so 1080 gives 821 (820.8), 2000 gives 1520 and 2160 gives 1642 (1641.6).
        return new Vector2Int(backbufferWidth,Mathf.RoundToInt(backbufferHeight*.76f));
    }
    public static float CoverTexelsPerPixel(int plateWidth,int plateHeight,int viewportWidth,int viewportHeight){
        float viewportAspect=viewportWidth/(float)viewportHeight;
        // 2.3390243 is the plate aspect (1918/820 = 3836/1640). A wider viewport covers by width,
        // a taller one by height. Example: 1920x1080 gives a 1920x821 viewport, aspect 2.3386, so
        // 820/821 = 0.9988 texels per pixel.
        return viewportAspect>=2.3390243f?plateWidth/(float)viewportWidth:plateHeight/(float)viewportHeight;
    }
    public static void LogAll(){
        // Counters are reset so each call reports only its own checks.
        pass=fail=0;
        // Seam / magnification truth the device proof then verifies visually.
        Vector2Int a=WorldViewport(1920,1080);
        Check(Mathf.Abs(CoverTexelsPerPixel(1918,820,a.x,a.y)-1f)<.005f,"1918x820 is 1:1 at the 1920x1080 proof window");
        // 3200x2000 is the DEFAULT Retina backbuffer the runtime-defaults proof launches
        // in. Measured on this GPU that capture is 3200x2000 with the viewport at 3200x1520.
        Vector2Int d=WorldViewport(3200,2000);
        // 3200x1520 is aspect 2.105, which is narrower than the plate, so 820/1520 = 0.54 texels
        // per pixel.
        Check(CoverTexelsPerPixel(1918,820,d.x,d.y)<.7f,"1918x820 is magnified ~1.5x in the default 3200x2000 Retina window");
        Vector2Int b=WorldViewport(3840,2160);
        // 3840x1642 is height-bound, so 820/1642 = 0.4994.
        Check(Mathf.Abs(CoverTexelsPerPixel(1918,820,b.x,b.y)-.5f)<.01f,"1918x820 is magnified 2x at 4K");
        Check(Mathf.Abs(CoverTexelsPerPixel(NativePlateWidth,NativePlateHeight,b.x,b.y)-1f)<.01f,"3836x1640 regeneration is 1:1 at 4K");
        // 3836x1640 is exactly twice 1918x820, so the aspect matches and both sides stay under
        // 4096.
        Check(NativePlateWidth<=MaxImportSide&&NativePlateHeight<=MaxImportSide&&Mathf.Abs(NativePlateWidth/(float)NativePlateHeight-1918f/820f)<.0001f,"2x plate fits the 4096 import cap and keeps the registration aspect");
        // The runtime gate, not just the arithmetic: without this a 4K-native plate would
        // import at 4096x1754 while every later rect still assumes 3836.
        Texture2D wide=new Texture2D(NativePlateWidth,NativePlateHeight,TextureFormat.RGBA32,false);
        // The finally block releases the probe texture even if the gate throws.
        try{Check(MM2TurquoiseComposition.IsWidePlate(wide),"2x plate passes the existing wide-plate gate");}
        finally{UnityEngine.Object.Destroy(wide);}
        Debug.Log("MM2_FIDELITY_CHECKS pass="+pass+" fail="+fail);
    }
}

// Fidelity proof run: starts an ordinary Turquoise match, records the display and texture
// facts at the backbuffer size, then makes one end-of-frame native-window capture and
// checks that it matches the backbuffer.
public sealed class MM2FidelityProof : MonoBehaviour {
    public const string Flag="--mm2-fidelity-proof",OutputFlag="--mm2-fidelity-output";

    [Serializable]
    public sealed class Tex{
        public string role,name,format,graphicsFormat,filterMode,wrapMode;
        public int width,height,mipmapCount,anisoLevel;
        public bool sRGB;
        public float texelsPerPixel;
    }
    [Serializable]sealed class Report{
        public string arena,os,device,deviceModel,graphicsDevice,graphicsApi,fullScreenMode,pipeline;
        public int screenWidth,screenHeight,systemWidth,systemHeight,renderingWidth,renderingHeight;
        public int worldViewportWidth,worldViewportHeight,captureWidth,captureHeight;
        public int qualityLevel,vSyncCount,targetFrameRate,globalTextureMipmapLimit,msaa;
        public float dpi,renderScale,cameraOrtho,captureMs;
        public string anisotropicFiltering,upscalingFilter,cameraRect;
        public bool hdr,cameraHdr,postProcessing;
        public Tex background,facade,facadeOriginal,crust,soil;
        public string status="unrun",failure="";
        public string note="texelsPerPixel < 1 = source pixels are magnified on this display (no detail exists to recover in-engine); capture is the actual end-of-frame main window at backbuffer resolution.";
    }
    readonly Report report=new Report();

    void Start(){StartCoroutine(Run());}

    static Tex Describe(string role,Texture t,float texelsPerPixel){
        // A null texture is recorded as "missing" with zero sizes, so the report still serializes.
        if(t==null)return new Tex{role=role,name="missing"};
        Tex x=new Tex{role=role,name=t.name,width=t.width,height=t.height,mipmapCount=t.mipmapCount,
            anisoLevel=t.anisoLevel,filterMode=t.filterMode.ToString(),wrapMode=t.wrapMode.ToString(),
            graphicsFormat=t.graphicsFormat.ToString(),sRGB=t.isDataSRGB,texelsPerPixel=texelsPerPixel};
        // Only Texture2D has a TextureFormat. Other texture types leave format null.
        var t2=t as Texture2D;if(t2!=null)x.format=t2.format.ToString();
        return x;
    }

    IEnumerator Run(){
        string[] args=Environment.GetCommandLineArgs();
        int oi=Array.IndexOf(args,OutputFlag);
        // The output path is the argument after the flag. If the flag is last or absent, the
        // persistent-data default is used.
        string output=oi>=0&&oi+1<args.Length?args[oi+1]:Path.Combine(Application.persistentDataPath,"fidelity-proof");
        Directory.CreateDirectory(output);
        // After these frames, components present at load have had their Start run before the menu
        // is driven.
        for(int f=0;f<5;f++)yield return null;
        var scene=GetComponent<MM2Scene>();var menu=GetComponent<MM2Menu>();
        try{
            if(scene==null||menu==null)throw new InvalidOperationException("ordinary scene/menu missing");
            if(!menu.SelectArena("lunar-turquoise"))throw new InvalidOperationException("Turquoise not selectable");
            menu.SelectMode(false);
            if(!menu.StartPair())throw new InvalidOperationException("ordinary StartPair failed");
        }catch(Exception e){report.status="fail";report.failure=e.ToString();}
        // Sixty frames let the match render before facts are read. The wait is skipped once setup
        // has failed.
        for(int f=0;f<60&&report.status!="fail";f++)yield return null;
        Texture2D capture=null;
        if(report.status!="fail"){
            // A Facts failure still lets the capture run, but the status stays fail.
            try{Facts(scene);}catch(Exception e){report.status="fail";report.failure=e.ToString();}
            // The grab must follow end of frame so it holds the finished frame, not a partial one.
            yield return new WaitForEndOfFrame();
            // PERFORMANCE.md timing: a grab made before the present is render-begin ->
            // capture-queued, not the Developer Metrics Render figure, so it is recorded
            // as captureMs rather than presented as a frame time.
            Stopwatch grab=Stopwatch.StartNew();
            capture=ScreenCapture.CaptureScreenshotAsTexture();
            report.captureWidth=capture.width;report.captureHeight=capture.height;
            File.WriteAllBytes(Path.Combine(output,"fidelity-native-window.png"),
                ImageConversion.EncodeToPNG(capture));
            // The timing also includes the PNG encode and the file write, not only the grab.
            report.captureMs=(float)grab.Elapsed.TotalMilliseconds;
            Destroy(capture);
            if(report.status!="fail"){
                // Pass requires the capture size to equal the backbuffer exactly.
                bool same=report.captureWidth==Screen.width&&report.captureHeight==Screen.height;
                report.status=same?"pass":"fail";
                if(!same)report.failure="capture "+report.captureWidth+"x"+report.captureHeight+" != backbuffer "+Screen.width+"x"+Screen.height;
            }
        }
        // The report is written on failure too, so a failed run still leaves its facts and reason.
        File.WriteAllText(Path.Combine(output,"fidelity.json"),JsonUtility.ToJson(report,true));
        Debug.Log("MM2_FIDELITY_PROOF status="+report.status+" backbuffer="+report.screenWidth+"x"+report.screenHeight
            +" world="+report.worldViewportWidth+"x"+report.worldViewportHeight
            +" bgTexelsPerPixel="+(report.background!=null?report.background.texelsPerPixel.ToString("0.###"):"n/a")
            +" output="+output);
        for(int f=0;f<10;f++)yield return null;
        // Exit code 0 means pass and 3 means anything else, including setup failure.
        Application.Quit(report.status=="pass"?0:3);
    }

    void Facts(MM2Scene scene){
        report.arena=scene.ArenaId;
        report.os=SystemInfo.operatingSystem;report.device=SystemInfo.deviceName;report.deviceModel=SystemInfo.deviceModel;
        report.graphicsDevice=SystemInfo.graphicsDeviceName;report.graphicsApi=SystemInfo.graphicsDeviceType.ToString();
        report.screenWidth=Screen.width;report.screenHeight=Screen.height;report.dpi=Screen.dpi;
        report.fullScreenMode=Screen.fullScreenMode.ToString();
        report.systemWidth=Display.main.systemWidth;report.systemHeight=Display.main.systemHeight;
        report.renderingWidth=Display.main.renderingWidth;report.renderingHeight=Display.main.renderingHeight;
        report.qualityLevel=QualitySettings.GetQualityLevel();report.vSyncCount=QualitySettings.vSyncCount;
        report.targetFrameRate=Application.targetFrameRate;report.globalTextureMipmapLimit=QualitySettings.globalTextureMipmapLimit;
        report.anisotropicFiltering=QualitySettings.anisotropicFiltering.ToString();
        var urp=GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if(urp!=null){report.pipeline=urp.name;report.renderScale=urp.renderScale;report.msaa=urp.msaaSampleCount;
            report.hdr=urp.supportsHDR;report.upscalingFilter=urp.upscalingFilter.ToString();}
        var cam=scene.SceneCamera;
        report.cameraRect=cam.rect.ToString();report.cameraOrtho=cam.orthographicSize;report.cameraHdr=cam.allowHDR;
        var data=cam.GetUniversalAdditionalCameraData();
        report.postProcessing=data!=null&&data.renderPostProcessing;
        report.worldViewportWidth=Mathf.RoundToInt(cam.pixelRect.width);
        report.worldViewportHeight=Mathf.RoundToInt(cam.pixelRect.height);
        var bg=FindFirstObjectByType<MM2BackgroundFocus>();
        var plate=bg!=null?bg.SourceTexture:null;
        report.background=Describe("background (camera-locked plate)",plate,
            plate!=null?MM2FidelityChecks.CoverTexelsPerPixel(plate.width,plate.height,report.worldViewportWidth,report.worldViewportHeight):0f);
        if(MM2ArenaCatalog.TryLoad(scene.ArenaId,out var a,out _)){
            // The binding the composer actually chose (authored LOD0 vs packaged remote LOD).
            Texture bound=a.facade;
            foreach(var rd in scene.Terrain.GetComponentsInChildren<Renderer>(true))
                foreach(var m in rd.sharedMaterials)
                    if(m!=null&&m.shader.name=="Moonmail2/Terrain Surface"&&m.GetTexture("_DetailMap"))bound=m.GetTexture("_DetailMap");
            report.facadeOriginal=Describe("facade (unchanged registration/source identity)",a.facade,0f);
            report.facade=Describe("facade (actual bound color map; cover upper bound, not GPU LOD)",bound,
                bound!=null?MM2FidelityChecks.CoverTexelsPerPixel(bound.width,bound.height,report.worldViewportWidth,report.worldViewportHeight):0f);
            report.crust=Describe("crust tile",a.crust,0f);report.soil=Describe("soil tile",a.soil,0f);
        }
    }
}
}
