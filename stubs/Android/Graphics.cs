// Stand-in for Android: colours and bitmaps. Images are decoded and encoded with SkiaSharp.
using System;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        public byte A;
        public byte R;
        public byte G;
        public byte B;

        public static Color Argb(int alpha, int red, int green, int blue)
        {
            return new Color { A = (byte)alpha, R = (byte)red, G = (byte)green, B = (byte)blue };
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        private SKBitmap _bitmap;

        internal Bitmap(SKBitmap bitmap)
        {
            _bitmap = bitmap;
            Width = bitmap.Width;
            Height = bitmap.Height;
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        /// <summary>Copies a rectangle of pixels as ARGB ints.</summary>
        public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            var colors = _bitmap.Pixels;
            for (var row = 0; row < height; row++)
            {
                for (var column = 0; column < width; column++)
                {
                    pixels[offset + row * stride + column] = (int)(uint)colors[(y + row) * Width + x + column];
                }
            }
        }

        public void Recycle()
        {
            Dispose();
        }

        public override void Dispose()
        {
            if (_bitmap != null)
            {
                _bitmap.Dispose();
                _bitmap = null;
            }
        }

        public sealed class Config : Java.Lang.Object
        {
            public static readonly Config Argb8888 = new Config();

            private Config()
            {
            }
        }
    }

    public static class BitmapFactory
    {
        /// <summary>Decodes an image file, or only its size; null for a file that is no image.
        /// The sample size is rounded down to a power of 2, as Android does.</summary>
        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            opts.OutWidth = opts.OutHeight = -1;
            using (var codec = SKCodec.Create(pathName))
            {
                if (codec == null)
                {
                    return null;
                }
                opts.OutWidth = codec.Info.Width;
                opts.OutHeight = codec.Info.Height;
                if (opts.InJustDecodeBounds)
                {
                    return null;
                }
                var sample = 1;
                while (sample * 2 <= opts.InSampleSize)
                {
                    sample *= 2;
                }
                // The options' preferred config is not read: this stub always decodes to
                // unpremultiplied 32-bit pixels, whereas Android's BitmapFactory tries to decode
                // into the preferred config.
                var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
                var decoded = SKBitmap.Decode(codec, info);
                if (sample == 1)
                {
                    return new Bitmap(decoded);
                }
                using (decoded)
                {
                    var size = info.WithSize(Math.Max(1, info.Width / sample), Math.Max(1, info.Height / sample));
                    opts.OutWidth = size.Width;
                    opts.OutHeight = size.Height;
                    return new Bitmap(decoded.Resize(size, new SKSamplingOptions(SKFilterMode.Linear)));
                }
            }
        }

        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }

            public int InSampleSize { get; set; }

            public Bitmap.Config InPreferredConfig { get; set; }

            public int OutWidth { get; set; }

            public int OutHeight { get; set; }
        }
    }
}
