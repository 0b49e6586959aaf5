using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

// The stand-ins' activation and the tracking history size are process-wide, so no test runs
// beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ralnera.FAIM.Tests
{
    /// <summary>
    /// What the tests set up around the native stand-ins of stubs/: their test switch, a key
    /// file, a model folder, bitmaps, and the console output of a call.
    /// </summary>
    static class TestEngine
    {
        [DllImport("faim.dll")]
        static extern void FAIM_STUB_test_activate(int activated);

        /// <summary>
        /// Turns the stand-ins' test switch on or off; nothing else passes their activation check.
        /// </summary>
        public static void Activate(bool activated)
        {
            FAIM_STUB_test_activate(activated ? 1 : 0);
        }

        public static string KeyFile
        {
            get
            {
                Directory.CreateDirectory("testdata");
                File.WriteAllText("testdata/key.txt", "not a real key");
                return Path.GetFullPath("testdata/key.txt");
            }
        }

        public static string ModelFolder
        {
            get
            {
                Directory.CreateDirectory("testdata/model");
                File.WriteAllText("testdata/model/model.xml", "<net/>");
                File.WriteAllText("testdata/model/model.bin", "");
                return Path.GetFullPath("testdata/model");
            }
        }

        public static string MissingPath
        {
            get { return Path.GetFullPath("testdata/missing"); }
        }

        /// <summary>
        /// A 24bpp bitmap whose pixel (x, y) is pixel(x, y).
        /// </summary>
        public static Bitmap Rgb(int width, int height, Func<int, int, Color> pixel)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, pixel(x, y));
            return bitmap;
        }

        /// <summary>
        /// An 8bpp indexed bitmap whose pixel (x, y) holds the index value(x, y).
        /// </summary>
        public static Bitmap Gray(int width, int height, Func<int, int, byte> value)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    Marshal.WriteByte(data.Scan0, y * data.Stride + x, value(x, y));
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// The byte that a 24bpp bitmap holds for channel k of a colour: GDI+ keeps B, G, R.
        /// </summary>
        public static byte Channel(Color color, int k)
        {
            return k == 0 ? color.B : k == 1 ? color.G : color.R;
        }

        public static string Console(Action action)
        {
            TextWriter original = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(original);
            }
            return output.ToString();
        }
    }
}
