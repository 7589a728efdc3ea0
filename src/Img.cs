using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace BelbeFen
{
    /// <summary>Imagens embutidas (src/img/*.png), carregadas uma vez só.</summary>
    internal static class Img
    {
        private static readonly Dictionary<string, Image> _cache = new Dictionary<string, Image>();

        public static Image Get(string name)
        {
            Image img;
            if (_cache.TryGetValue(name, out img)) return img;
            // Cópia em Bitmap: Image.FromStream precisa do stream aberto enquanto a imagem vive.
            using (Stream s = typeof(Img).Assembly.GetManifestResourceStream("BelbeFen.img." + name + ".png"))
            using (Image raw = Image.FromStream(s))
                img = new Bitmap(raw);
            _cache[name] = img;
            return img;
        }
    }
}
