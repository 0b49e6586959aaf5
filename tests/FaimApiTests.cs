/*
 * Drives the Api wrapper through creation, logging, model loading, and synchronous and
 * asynchronous inference on small bitmaps. Creation depends on the switch set by
 * TestEngine.Activate and on the plugin chosen. The tests expect the loaded model to hand back its
 * input unchanged, as bytes scaled to 0..1 in three memory layouts, and AssertIdentity checks
 * every value in each layout. Tests that infer go through LoadedApi. The async test follows a
 * fixed order: create the handle, request, wait, dispose the handle, then dispose the Api.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace Ralnera.FAIM.Tests
{
    public class FaimApiTests
    {
        /// <summary>
        /// Activation has to come before construction, since creation is refused without it, and
        /// LoadModel has to come before any inference. The caller owns and disposes the returned
        /// Api.
        /// </summary>
        static Api LoadedApi()
        {
            TestEngine.Activate(true);
            var api = new Api(Plugin.FAIM_INTEL_PLUGIN, TestEngine.KeyFile);
            api.LoadModel(Target_Compute_Device.FAIM_TCD_GPU, TestEngine.ModelFolder);
            return api;
        }

        /// <summary>
        /// Every channel stays within 0..255 for x &lt; 3 and y &lt; 2. For example, pixel (2,1)
        /// has red 40, green 30 and blue 252.
        /// </summary>
        static readonly Func<int, int, Color> Pixel = (x, y) => Color.FromArgb(20 * x, 30 * y, 255 - x - y);

        /// <summary>
        /// Checks that each output layout holds channel k of pixel (x, y) of a 3x2 input at its index.
        /// </summary>
        static void AssertIdentity(Buffer[] buffers, int channels, Func<int, int, int, byte> input)
        {
            // Names and layouts are checked in this order, so buffers[0], [1] and [2] below are
            // HWC, CWH and CHW.
            Assert.Equal(new[] { "hwc", "cwh", "chw" }, Array.ConvertAll(buffers, b => b.layername));
            Assert.Equal(new[] { MemoryOrder.FAIM_HWC, MemoryOrder.FAIM_CWH, MemoryOrder.FAIM_CHW }, Array.ConvertAll(buffers, b => b.layout));
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 3; x++)
                    for (int k = 0; k < channels; k++)
                    {
                        // Each byte is divided by 255, so 252 becomes about 0.988. Assert.Equal
                        // compares these floats exactly, so the conversion must give the same
                        // float.
                        float expected = input(x, y, k) / 255f;
                        // Each index order follows its layout name: HWC uses [y, x, k], CWH uses
                        // [k, x, y] and CHW uses [k, y, x].
                        Assert.Equal(expected, buffers[0].buffer[y, x, k]);
                        Assert.Equal(expected, buffers[1].buffer[k, x, y]);
                        Assert.Equal(expected, buffers[2].buffer[k, y, x]);
                    }
        }

        [Fact]
        public void CreateIsRefusedWithoutActivation()
        {
            TestEngine.Activate(false);
            // With activation off, a missing key path throws GeneralError and prints a message,
            // which the console capture collects. An existing key file still fails, but with
            // ActivationKeyError.
            string output = TestEngine.Console(() => Assert.Throws<GeneralError>(() => new Api(Plugin.FAIM_INTEL_PLUGIN, TestEngine.MissingPath)));
            Assert.Contains("Activation key does not exist", output);
            Assert.Throws<ActivationKeyError>(() => new Api(Plugin.FAIM_INTEL_PLUGIN, TestEngine.KeyFile));

            TestEngine.Activate(true);
            // After activation, the unimplemented plugin gets its own exception, which keeps the
            // plugin check apart from the activation check.
            Assert.Throws<NotImplementedError>(() => new Api(Plugin.FAIM_UNIMPLEMENTED_PLUGIN, TestEngine.KeyFile));
        }

        [Fact]
        public void LoggingWritesItsLinesAtTheLevel()
        {
            // Deleting the file first keeps lines from earlier runs out of the assertions.
            File.Delete("faim.log");
            Api.InitialiseLogging(LogLevel.FAIM_LL_INFO, false, true);
            try
            {
                using (var api = LoadedApi())
                using (var bitmap = TestEngine.Rgb(3, 2, Pixel))
                {
                    Buffer[] buffers;
                    api.InferResults(bitmap, out buffers);
                }
                string log = File.ReadAllText("faim.log");
                Assert.Contains("handle created", log);
                Assert.Contains("model loaded", log);
                // Inference ran, yet its line is absent, so it is logged below the INFO level.
                Assert.DoesNotContain("inference done", log);

                // An out-of-range level raises no exception; it only prints a message, which is
                // captured here.
                string output = TestEngine.Console(() => Api.InitialiseLogging((LogLevel)9, false, true));
                Assert.Contains("Logging was not initialized", output);
            }
            finally
            {
                // InitialiseLogging is static, so the level outlives this test; the finally resets
                // it even when an assert fails.
                Api.InitialiseLogging(LogLevel.FAIM_LL_FATAL, false, false);
            }
        }

        [Fact]
        public void LoadModelFromMissingFolderThrows()
        {
            TestEngine.Activate(true);
            using (var api = new Api(Plugin.FAIM_INTEL_PLUGIN, TestEngine.KeyFile))
            {
                // The missing folder fails at LoadModel, not when the Api is created.
                Assert.Throws<GeneralError>(() => api.LoadModel(Target_Compute_Device.FAIM_TCD_CPU, TestEngine.MissingPath));
            }
        }

        [Fact]
        public void InferResultsOfRgbAndIndexedBitmaps()
        {
            using (var api = LoadedApi())
            using (var rgb = TestEngine.Rgb(3, 2, Pixel))
            using (var gray = TestEngine.Gray(3, 2, (x, y) => (byte)(40 * x + 7 * y)))
            {
                Buffer[] buffers;
                api.InferResults(rgb, out buffers);
                // RGB input gives three channels stored as B, G, R, which is why Channel maps k =
                // 0 to blue.
                AssertIdentity(buffers, 3, (x, y, k) => TestEngine.Channel(Pixel(x, y), k));
                api.InferResults(gray, out buffers);
                // An indexed bitmap gives one channel holding the raw index, so k is only ever 0
                // here.
                AssertIdentity(buffers, 1, (x, y, k) => (byte)(40 * x + 7 * y));
            }
        }

        [Fact]
        public void AsyncInferenceAndDisposal()
        {
            // No using blocks appear, because the request handle has to be disposed before the Api
            // and the bitmap is passed by ref, so everything is released by hand at the end.
            var api = LoadedApi();
            Bitmap bitmap = TestEngine.Rgb(3, 2, Pixel);
            FaimAsyncRequestHandle request = api.CreateAsyncRequestHandle();
            Buffer[] buffers;

            // The same handle serves a second request below, after this result has been taken.
            api.RequestInference(ref bitmap, ref request);
            api.WaitForResult(ref request, 0, out buffers);
            AssertIdentity(buffers, 3, (x, y, k) => TestEngine.Channel(Pixel(x, y), k));

            api.RequestInference(ref bitmap, ref request);
            FAIM_OutputBuffer native;
            // The native wait returns a code and the raw buffer struct instead of throwing, and
            // the struct must be handed back through ReleaseOutputBuffer.
            Assert.Equal(ReturnCode.FAIM_EC_SUCCESS, api.WaitForResultNative(request, 0, out native));
            Assert.Equal(3, native.nNumberOfOutputBuffers);
            Assert.Equal(ReturnCode.FAIM_EC_SUCCESS, api.ReleaseOutputBuffer(ref native));

            // Waiting again with no request pending throws.
            Assert.Throws<GeneralError>(() => api.WaitForResult(ref request, 10, out buffers));

            api.DisposeAsyncRequestHandle(ref request);
            // Disposing by ref leaves the caller's handle closed.
            Assert.True(request.IsClosed);
            api.Dispose();
            bitmap.Dispose();
        }
    }
}
