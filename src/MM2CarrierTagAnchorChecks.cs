/*
 * Helpers for a 1280 by 720 view at 40 pixels per metre: Require counts each check and throws on
 * the first false one, Near compares floats within a tolerance, and Project maps world points to
 * screen pixels.
 */
namespace Moonmail2
{
    public static class MM2CarrierTagAnchorChecks
    {
        static int checks;
        static void Require(bool value, string label)
        {
            checks++;
            if (!value) throw new System.InvalidOperationException("MM2_TAG_ANCHOR_FAIL " + label);
        }
        static bool Near(float a, float b, float eps=0.0001f) { return UnityEngine.Mathf.Abs(a-b)<=eps; }
        const float W=1280f,H=720f,Ppm=40f,CamX=0f,CamY=4f,Height=1.6f;
        struct Frame { public bool Shown; public UnityEngine.Rect Body,Tag; public float ScreenTop; }
        /// <summary>
        /// The camera point lands at the viewport centre (640, 360); for example, world (1, 5) maps
        /// to (40 + 640, 40 + 360) = (680, 400).
        /// </summary>
        static UnityEngine.Vector2 Project(UnityEngine.Vector3 p)
        { return new UnityEngine.Vector2((p.x-CamX)*Ppm+W*.5f,(p.y-CamY)*Ppm+H*.5f); }
        static readonly UnityEngine.Rect Viewport=new UnityEngine.Rect(0,0,W,H);
    }
}
