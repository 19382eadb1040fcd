using System.IO;
using System.Linq;
using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// Pictures the plug-in carries for its pieces, as embedded "<prefab>.png" resources.
    public static class Icons
    {
        /// The sprite for the prefab's picture, or null when the plug-in carries none.
        public static Sprite Load(string prefab)
        {
            var assembly = typeof(Icons).Assembly;
            string file = prefab + ".png";
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n == file || n.EndsWith("." + file));
            if (name == null) return null;

            using var stream = assembly.GetManifestResourceStream(name);
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            var texture = new Texture2D(2, 2) { name = prefab + "_icon" };
            texture.LoadImage(bytes.ToArray());
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = texture.name;
            return sprite;
        }
    }
}
