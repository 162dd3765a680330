/*
 * Once per enable, waits 30 frames after the scene camera exists, then logs one line describing
 * where arena points land on the backdrop plate. It maps the arena's left and right edges at
 * height 7, heights 0 and 10 at x 24, and carriers 0 and 1 through PlatePixel, using this object's
 * scale as the backdrop size. From these it reports linear u(x) and v(y) fits. The texture and
 * wide flag from Initialize only feed the log.
 */
using UnityEngine;

namespace Moonmail2
{
    // Logs the Turquoise plate registration once the scene has settled.
    [DefaultExecutionOrder(210)]
    internal sealed class MM2TurquoiseRegistration : MonoBehaviour
    {
        private MM2Scene scene;
        private Texture texture;
        private bool wide;
        private int frames;
        private bool logged;
        /// <summary>
        /// A null plate is logged as "none".
        /// </summary>
        public void Initialize(MM2Scene owner, Texture plate, bool widePlate) {
            scene = owner;
            texture = plate;
            wide = widePlate;
        }
        /// <summary>
        /// Enabling again restarts the 30-frame wait and allows one more log.
        /// </summary>
        private void OnEnable() { frames = 0; logged = false; }
        private void LateUpdate() {
            // frames only advances once the scene and its camera exist, because the earlier
            // conditions return first.
            if (logged || !scene || !scene.SceneCamera || ++frames < 30) return;
            var presentation = scene.GetComponent<MM2Presentation>();
            var duel = scene.GetComponent<MM2Duel>();
            // If either component is missing, logged stays false and the check repeats on every
            // later frame.
            if (!presentation || !duel) return;
            logged = true;
            Camera camera = scene.SceneCamera;
            Vector3 backdropScale = transform.localScale;
            float faceZ = MM2Terrain.FrontZ;
            Vector2 leftTop = MM2TurquoiseComposition.PlatePixel(
                camera, backdropScale, new Vector3(0, 7, faceZ));
            Vector2 rightTop = MM2TurquoiseComposition.PlatePixel(
                camera, backdropScale, new Vector3(MM2Terrain.Width, 7, faceZ));
            Vector2 top = MM2TurquoiseComposition.PlatePixel(
                camera, backdropScale, new Vector3(24, 0, faceZ));
            Vector2 bottom = MM2TurquoiseComposition.PlatePixel(
                camera, backdropScale, new Vector3(24, 10, faceZ));
            Vector2 supportedPost = MM2TurquoiseComposition.PlatePixel(
                camera, backdropScale, duel.CarrierPosition(0));
            Vector2 supportedCargo = MM2TurquoiseComposition.PlatePixel(
                camera, backdropScale, duel.CarrierPosition(1));
            Vector3 viewBottom = camera.ViewportToWorldPoint(new Vector3(.5f, 0, 0));
            // Pixel change per world unit between heights 0 and 10, subtracted in the logged v(y)
            // fit.
            float verticalSlope = (top.y - bottom.y) / 10f;
            // The last value follows the camera's forward direction from the bottom-centre of the
            // view to the plane at faceZ; forward.z is floored at 0.0001 so the division stays
            // positive.
            Debug.Log("MM2_TURQUOISE_REGISTRATION arena=" + scene.ArenaId +
                " widePlate=" + wide + " plateTexture=" +
                (texture ? texture.width + "x" + texture.height : "none") +
                " pixelRect=" + camera.pixelRect + " ortho=" +
                camera.orthographicSize.ToString("0.####") + " restLift=" +
                presentation.RestLift.ToString("0.####") + " backdropScale=" +
                backdropScale.ToString("F4") + " faceZ=" + faceZ +
                " u(x)=" + leftTop.x.ToString("0.##") + "+" +
                ((rightTop.x - leftTop.x) / MM2Terrain.Width).ToString("0.####") + "*x v(y)=" +
                top.y.ToString("0.##") + "-" + verticalSlope.ToString("0.####") + "*y postSupport=" +
                supportedPost.ToString("F1") + " cargoSupport=" + supportedCargo.ToString("F1") +
                " lowestVisibleFaceY~" +
                (viewBottom.y + (faceZ - viewBottom.z) * camera.transform.forward.y / Mathf.Max(.0001f, camera.transform.forward.z)).ToString("0.##"), this);
        }
    }
}
