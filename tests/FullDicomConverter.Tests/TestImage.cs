using System.IO;
using SkiaSharp;

namespace FullDicomConverter.Tests
{
    /// <summary>Writes an image whose pixel (x, y) is Color(x, y), as a JPEG or a PNG after the file's extension.</summary>
    public static class TestImage
    {
        public static SKColor Color(int x, int y)
        {
            // The byte casts wrap. For example, (3, 100) gives blue 300, which wraps to 44.
            return new SKColor((byte)x, (byte)y, (byte)(x * y));
        }

        public static string Write(string folder, string name, int width, int height)
        {
            var path = Path.Combine(folder, name);
            using (var bitmap = new SKBitmap(width, height))
            using (var stream = File.Create(path))
            {
                var pixels = new SKColor[width * height];
                for (var i = 0; i < pixels.Length; i++)
                {
                    // Pixels are stored row by row, so with width 4, i = 6 is (2, 1).
                    pixels[i] = Color(i % width, i / width);
                }
                bitmap.Pixels = pixels;
                // Only a lower-case ".png" ending picks PNG. JPEG is lossy, so exact colours can
                // be expected only in PNG files.
                bitmap.Encode(stream, path.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
            }
            return path;
        }
    }
}
