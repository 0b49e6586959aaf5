/*
 * Checks two parts of the wrapper layer. ErrorHandler.Handle returns on success and turns each
 * failing return code into an exception type. ImageDataWrapper copies a bitmap's pixels into a
 * native image, and the tests read its data pointer back. The image tests draw bitmaps with
 * TestEngine from a pixel function and compare every byte against that function, so a change of
 * channel order, row packing or accepted format shows up here.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Xunit;

namespace Ralnera.FAIM.Tests
{
    public class ErrorHandlerTests
    {
        [Fact]
        public void SuccessReturns()
        {
            // There is no assert, so the test passes as long as no exception escapes.
            ErrorHandler.Handle(ReturnCode.FAIM_EC_SUCCESS);
        }

        [Fact]
        public void EachFailingCodeGivesItsException()
        {
            // Several codes share one exception type, so these asserts pin down the mapping rather
            // than one class per code.
            Assert.Throws<GeneralError>(() => ErrorHandler.Handle(ReturnCode.FAIM_EC_ERROR));
            Assert.Throws<ActivationKeyError>(() => ErrorHandler.Handle(ReturnCode.FAIM_EC_INVALID_ACTIVATION_KEY));
            Assert.Throws<ActivationKeyError>(() => ErrorHandler.Handle(ReturnCode.FAIM_EC_ACTIVATION_FAILED));
            Assert.Throws<NotImplementedError>(() => ErrorHandler.Handle(ReturnCode.FAIM_EC_NOT_IMPLEMENTED));
            Assert.Throws<GeneralError>(() => ErrorHandler.Handle(ReturnCode.FAIM_EC_FILE_DOES_NOT_EXIST));
            Assert.Throws<GeneralError>(() => ErrorHandler.Handle(ReturnCode.FAIM_EC_INVALID_ARGUMENT));
            // The timeout case also checks that the code's name reaches the exception message.
            var timeout = Assert.Throws<GeneralError>(() => ErrorHandler.Handle(ReturnCode.FAIM_EC_TIMEOUT));
            Assert.Contains("FAIM_EC_TIMEOUT", timeout.Message);
        }
    }

    public class ImageDataWrapperTests
    {
        /// <summary>
        /// Reads exactly width*height*channels bytes with no row padding, so it only matches a
        /// wrapper that packs its rows tightly.
        /// </summary>
        static byte[] Data(ImageDataWrapper wrapper)
        {
            var data = new byte[wrapper.image.nWidth * wrapper.image.nHeight * wrapper.image.nChannels];
            Marshal.Copy(wrapper.image.data, data, 0, data.Length);
            return data;
        }

        [Fact]
        public void PaddedRgbRowsArePacked()
        {
            // Width 5 at 3 bytes per pixel is 15 bytes, which a 24bpp bitmap pads to a 16-byte
            // stride, while the expected index (y*5+x)*3+k has no padding. For pixel (2,1),
            // channel 0 is blue, 200+1 = 201, and it is expected at index (1*5+2)*3 = 21.
            Func<int, int, Color> pixel = (x, y) => Color.FromArgb(10 * x + y, 100 + x, 200 + y);
            using (var bitmap = TestEngine.Rgb(5, 3, pixel))
            using (var wrapper = new ImageDataWrapper(bitmap))
            {
                Assert.Equal(3, wrapper.image.nChannels);
                byte[] data = Data(wrapper);
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 5; x++)
                        for (int k = 0; k < 3; k++)
                            Assert.Equal(TestEngine.Channel(pixel(x, y), k), data[(y * 5 + x) * 3 + k]);
            }
        }

        [Fact]
        public void IndexedBitmapGivesOneChannel()
        {
            // The values are written as raw palette indices, so the wrapper is expected to copy
            // indices and not palette colours. Row 1 starts at 10 from the 10*y term, and the
            // width of 5 again pads the stride, here to 8.
            using (var bitmap = TestEngine.Gray(5, 2, (x, y) => (byte)(x + 10 * y)))
            using (var wrapper = new ImageDataWrapper(bitmap))
            {
                Assert.Equal(1, wrapper.image.nChannels);
                Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 10, 11, 12, 13, 14 }, Data(wrapper));
            }
        }

        [Fact]
        public void OtherFormatsAreRefused()
        {
            // 32bpp ARGB is neither 24bpp RGB nor 8bpp indexed, so construction throws.
            using (var bitmap = new Bitmap(4, 4, PixelFormat.Format32bppArgb))
            {
                Assert.Throws<ArgumentException>(() => new ImageDataWrapper(bitmap));
            }
        }
    }
}
