/*
 * Loads a companion detail texture for a resource and throws unless it exists at exactly twice the
 * original texture's width and height.
 */
namespace Moonmail2 {
    public static class MM2TurquoiseFinishAssets {
        public static UnityEngine.Texture2D Detail(string originalResource, UnityEngine.Texture2D original) {
            UnityEngine.Texture2D detail = UnityEngine.Resources.Load<UnityEngine.Texture2D>(originalResource + "-detail47");
            // Example: a 64x32 original needs a 128x64 detail; a null original also throws.
            if (original == null || detail == null || detail.width != original.width * 2 || detail.height != original.height * 2) {
                throw new System.InvalidOperationException("Turquoise registered detail missing/mis-sized: " + originalResource);
            }
            return detail;
        }
    }
}
