using System.Collections;
using UnityEngine;

namespace Moonmail2
{
    // Unloads assets left unused by a replaced scene. A scene activation is not a
    // completed draw, so the release launches from Start and waits through two
    // rendered frames first. Only one release is pending at a time.
    public sealed class MM2RetiredAssets85 : MonoBehaviour
    {
        public static int Releases { get; private set; }
        static MM2RetiredAssets85 pending;

        public static void Schedule()
        {
            // Outside play mode, or while a release is still pending, the call does nothing.
            if (!Application.isPlaying || pending != null) return;
            var host = new GameObject("Efficiency85 retired arena asset release") { hideFlags = HideFlags.HideAndDontSave };
            // Survives the scene swap it is waiting on.
            DontDestroyOnLoad(host);
            pending = host.AddComponent<MM2RetiredAssets85>();
        }

        IEnumerator Start()
        {
            yield return null;
            yield return null;
            yield return Resources.UnloadUnusedAssets();
            Releases++;
            Debug.Log("MM2_EFF85_RETIRED_ASSETS_RELEASED " + Releases);
            Destroy(gameObject);
        }

        /// <summary>
        /// Only the pending instance clears the slot, letting the next Schedule start a new
        /// release.
        /// </summary>
        void OnDestroy() { if (pending == this) pending = null; }
    }
}
