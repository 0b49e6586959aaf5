/*
 * Tests the skeleton tracking Api on dark 24x12 frames that hold one bright rectangle per person.
 * Each person comes back as a skeleton whose three joints lie on the rectangle's centre column, at
 * its top row, middle and bottom row. On pipeline 0, ids follow the order in which a row-by-row
 * scan meets the persons. On pipeline 1, a tracking history carries the ids from frame to frame
 * until the history is cleared. Walk moves two persons past each other vertically so that the scan
 * order flips at step 2, and IdsLeftRight sorts by x so that each assertion reads as the left and
 * right ids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Ralnera.FAIM.SkeletonTracking;
using Xunit;
using SkeletonApi = Ralnera.FAIM.SkeletonTracking.Api;

namespace Ralnera.FAIM.Tests
{
    public class SkeletonTrackingApiTests
    {
        static SkeletonApi LoadedApi()
        {
            TestEngine.Activate(true);
            var api = new SkeletonApi(TestEngine.KeyFile);
            api.LoadModel(Target_Compute_Device.FAIM_TCD_CPU, TestEngine.ModelFolder);
            return api;
        }

        /// <summary>
        /// A dark 24x12 frame with one bright rectangle for each person.
        /// </summary>
        static Bitmap Frame(params Rectangle[] persons)
        {
            return TestEngine.Rgb(24, 12, (x, y) => persons.Any(p => p.Contains(x, y)) ? Color.White : Color.FromArgb(20, 20, 20));
        }

        /// <summary>
        /// Person A walks down on the left, person B up on the right, so B is met first by a
        /// row-by-row scan from the third frame on.
        /// </summary>
        static Bitmap Walk(int step)
        {
            return Frame(new Rectangle(2, 1 + 2 * step, 3, 3), new Rectangle(16, 8 - 2 * step, 3, 3));
        }

        /// <summary>
        /// The ids of the persons on the left and on the right of the frame.
        /// </summary>
        static int[] IdsLeftRight(List<SkeletonApi.SkeletonKeypoints> skeletons)
        {
            Assert.Equal(2, skeletons.Count);
            // listJoints[1] is the middle joint, whose x is the rectangle's centre column: 3 for
            // A's columns 2..4 and 17 for B's columns 16..18.
            return skeletons.OrderBy(s => s.listJoints[1].x).Select(s => s.id).ToArray();
        }

        static List<SkeletonApi.SkeletonKeypoints> Run(SkeletonApi api, Bitmap frame, int pipelineID)
        {
            List<SkeletonApi.SkeletonKeypoints> skeletons;
            // 256 is the network height, and 0 is refused further down. The frame is taken by ref
            // and disposed here, so each call needs a fresh bitmap.
            api.RunInference(ref frame, 256, out skeletons, pipelineID);
            frame.Dispose();
            return skeletons;
        }

        [Fact]
        public void CreateIsRefusedWithoutActivation()
        {
            TestEngine.Activate(false);
            string output = TestEngine.Console(() => Assert.Throws<GeneralError>(() => new SkeletonApi(TestEngine.MissingPath)));
            Assert.Contains("Activation key does not exist", output);
            Assert.Throws<ActivationKeyError>(() => new SkeletonApi(TestEngine.KeyFile));
        }

        [Fact]
        public void LoadModelFromMissingFolderThrows()
        {
            TestEngine.Activate(true);
            using (var api = new SkeletonApi(TestEngine.KeyFile))
            {
                Assert.Throws<GeneralError>(() => api.LoadModel(Target_Compute_Device.FAIM_TCD_CPU, TestEngine.MissingPath));
            }
        }

        [Fact]
        public void RunInferenceFindsEachPersonWhereItIs()
        {
            using (var api = LoadedApi())
            {
                var skeletons = Run(api, Frame(new Rectangle(2, 1, 4, 4), new Rectangle(10, 6, 6, 4)), 0);

                // On pipeline 0, ids follow scan order: the first rectangle starts on row 1,
                // before the second on row 6.
                Assert.Equal(new[] { 0, 1 }, skeletons.Select(s => s.id));
                // The list is the joint x values followed by the y values. Rectangle (2,1,4,4)
                // covers columns 2..5 and rows 1..4, giving a centre x of 3.5 and y values of 1,
                // 2.5 and 4.
                Assert.Equal(new[] { 3.5, 3.5, 3.5, 1, 2.5, 4 }, skeletons[0].listJoints.Select(j => j.x).Concat(skeletons[0].listJoints.Select(j => j.y)));
                // Rectangle (10,6,6,4) covers columns 10..15 and rows 6..9, so x is 12.5 and y
                // runs 6, 7.5 and 9.
                Assert.Equal(new[] { 12.5, 12.5, 12.5, 6, 7.5, 9 }, skeletons[1].listJoints.Select(j => j.x).Concat(skeletons[1].listJoints.Select(j => j.y)));
                // Every confidence is expected to be exactly 1.
                Assert.All(skeletons.SelectMany(s => s.listConfidences), c => Assert.Equal(1f, c));
            }
        }

        [Fact]
        public void IdsFollowThePersonsOnAPipeline()
        {
            using (var api = LoadedApi())
            {
                for (int step = 0; step < 4; step++)
                {
                    // Each step moves A down and B up by two rows. From step 2, where A's top is
                    // row 5 and B's is row 4, the scan meets B first, yet the ids stay 0 on the
                    // left and 1 on the right, so the history decides them.
                    Assert.Equal(new[] { 0, 1 }, IdsLeftRight(Run(api, Walk(step), 1)));
                }
                // Pipeline 0 keeps no history: ids are in scan order, and B is met first.
                Assert.Equal(new[] { 1, 0 }, IdsLeftRight(Run(api, Walk(3), 0)));
            }
        }

        [Fact]
        public void ClearedHistoryMatchesNothing()
        {
            using (var api = LoadedApi())
            {
                // At step 1, A's top is row 3 and B's is row 6, so A is met first and gets id 0.
                Run(api, Walk(1), 1);
                api.ClearTrackingHistory(1);
                // With the history emptied, step 2 falls back to scan order, which meets B first,
                // so the right-hand person gets 0.
                Assert.Equal(new[] { 1, 0 }, IdsLeftRight(Run(api, Walk(2), 1)));
            }
        }

        [Fact]
        public void LongerHistoryCarriesIds()
        {
            // The field is static, so changing it affects every Api. With two frames of history
            // the loop expects the same ids as before, and the finally puts back 1 so later tests
            // do not see 2.
            SkeletonApi.MaxTrackingHistorySize = 2;
            try
            {
                using (var api = LoadedApi())
                {
                    for (int step = 0; step < 4; step++)
                    {
                        Assert.Equal(new[] { 0, 1 }, IdsLeftRight(Run(api, Walk(step), 1)));
                    }
                    api.ClearTrackingHistory(1);
                }
            }
            finally
            {
                SkeletonApi.MaxTrackingHistorySize = 1;
            }
        }

        [Fact]
        public void AsyncTrackingAndDisposal()
        {
            var api = LoadedApi();
            // One request handle serves both frames, and each start is waited on before its frame
            // is disposed.
            FaimSkeletonTrackingAsyncRequestHandle request = api.CreateAsyncRequestHandle();
            List<SkeletonApi.SkeletonKeypoints> skeletons = null;
            // Only steps 1 and 2 run. In the second frame the scan meets B first, so getting 0 on
            // the left and 1 on the right shows that the async path also uses pipeline 1's
            // history.
            for (int step = 1; step < 3; step++)
            {
                Bitmap frame = Walk(step);
                api.StartSkeletonTrackingAsync(ref frame, 256, request, 1);
                api.WaitForSkeletonResults(request, 0, out skeletons, 1);
                frame.Dispose();
            }
            Assert.Equal(new[] { 0, 1 }, IdsLeftRight(skeletons));

            // The handle is disposed before the Api that made it.
            api.DisposeAsyncRequestHandle(ref request);
            Assert.True(request.IsClosed);
            api.Dispose();
        }

        [Fact]
        public void NetworkHeightMustBePositive()
        {
            using (var api = LoadedApi())
            using (var frame = Walk(0))
            {
                Bitmap input = frame;
                List<SkeletonApi.SkeletonKeypoints> skeletons;
                // A network height of 0 throws GeneralError. The pipeline argument is left out
                // here, so its default value is used.
                Assert.Throws<GeneralError>(() => api.RunInference(ref input, 0, out skeletons));
            }
        }
    }
}
