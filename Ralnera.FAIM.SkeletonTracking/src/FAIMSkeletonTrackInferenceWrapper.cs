/*
 * Wraps the native skeleton tracking library: a handle is created from an activation key file, a
 * model is loaded, and each image is run either in one call through RunInference or split across
 * StartSkeletonTrackingAsync and WaitForSkeletonResults. Both result paths pick a reference frame
 * from a per-pipeline history queue and let the native side match skeleton ids against it. They
 * then copy the native buffer into managed lists. Native buffers kept in the history stay owned by
 * this object until a later call dequeues them or ClearTrackingHistory releases them; any other
 * result buffer is released before the method returns. Native handles are held by safe handle
 * classes whose release functions are the native destroy calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Collections.Generic;
using System.Drawing;

using Ralnera.FAIM;

namespace Ralnera.FAIM.SkeletonTracking
{
    /// <summary>
    /// Holds the engine handle and gives BaseSafeHandle FAIM_SKEL_destroy_handle as its release
    /// function.
    /// </summary>
    public class FaimSafeSkeletonTrackingHandle : BaseSafeHandle
    {
        public FaimSafeSkeletonTrackingHandle(IntPtr handle) : base(handle, SkeletonTrackingNativeMethods.FAIM_SKEL_destroy_handle)
        {
        }
    }

    /// <summary>
    /// Same pattern for a request handle, released through FAIM_SKEL_destroy_async_request_handle;
    /// StartSkeletonTrackingAsync and WaitForSkeletonResults take one as the request they refer to.
    /// </summary>
    public class FaimSkeletonTrackingAsyncRequestHandle : BaseSafeHandle
    {
        public FaimSkeletonTrackingAsyncRequestHandle(IntPtr handle) : base(handle, SkeletonTrackingNativeMethods.FAIM_SKEL_destroy_async_request_handle)
        {
        }
    }

    public class Api : DisposableApi<FaimSafeSkeletonTrackingHandle>
    {
        /// <summary>
        /// Depth of each pipeline's history. The queue grows to this size before its oldest entry
        /// starts leaving it, so the reference frame lies this many frames back. With the default
        /// of 1, the queue holds one buffer, the next call dequeues it as the reference, and the
        /// new result takes its place.
        /// </summary>
        static public int MaxTrackingHistorySize = 1;

        public Api(string activationKeyFile)
        {
            IntPtr skeletonTrackingHandle = IntPtr.Zero;
            // The key file path is passed as an ANSI string; the out pointer is wrapped only after
            // the return code has gone through ErrorHandler.Handle.
            var errorCode = SkeletonTrackingNativeMethods.FAIM_SKEL_create_handle(out skeletonTrackingHandle, activationKeyFile);
            // Both codes get the same console hint before the code is passed on to
            // ErrorHandler.Handle.
            if (errorCode == ReturnCode.FAIM_EC_FILE_DOES_NOT_EXIST || errorCode == ReturnCode.FAIM_EC_INVALID_ACTIVATION_KEY)
            {
                System.Console.WriteLine("Activation key does not exist. Please try again with a valid key.");
            }
            ErrorHandler.Handle(errorCode);
            Handle = new FaimSafeSkeletonTrackingHandle(skeletonTrackingHandle);

            // Starts empty, so the first frame of every pipeline has no reference and gets no id
            // update.
            trackingHistorySkelBuffers = new SortedDictionary<int, Queue<FAIM_SKEL_Buffer>>();
        }

        public void LoadModel(Target_Compute_Device device, string pathToDNNModel)
        {
            // The SafeHandle is passed straight to the native call, which keeps it from being
            // released while the call runs.
            ErrorHandler.Handle(SkeletonTrackingNativeMethods.FAIM_SKEL_load_model(Handle, device, pathToDNNModel));
        }

        public FaimSkeletonTrackingAsyncRequestHandle CreateAsyncRequestHandle()
        {
            IntPtr asyncRequestHandle = IntPtr.Zero;
            // The caller owns the returned handle; it is released when disposed, for example
            // through DisposeAsyncRequestHandle.
            ErrorHandler.Handle(SkeletonTrackingNativeMethods.FAIM_SKEL_create_async_request_handle(Handle, out asyncRequestHandle));

            return new FaimSkeletonTrackingAsyncRequestHandle(asyncRequestHandle);
        }

        /// <summary>
        /// One joint position; the native coordinates are floats and are widened to double when
        /// copied in.
        /// </summary>
        public struct Coordinate
        {
            public double x;
            public double y;
            public Coordinate(double dXIn, double dYIn)
            {
                x = dXIn;
                y = dYIn;
            }
        }

        /// <summary>
        /// One skeleton copied out of native memory. listJoints and listConfidences are parallel,
        /// so entry i of both comes from joint i of the native arrays, and id is the native id as
        /// read after any id update.
        /// </summary>
        public struct SkeletonKeypoints
        {
            public List<Coordinate> listJoints;
            public List<float> listConfidences;
            public int id;
        };

        /// <summary>
        /// Picks the reference frame for id tracking. Returns false for pipeline 0, for an unknown
        /// pipeline or for an empty history, and the caller then skips the id update. When it
        /// returns true with an empty queue, the buffer is a zeroed struct. last_buffer_dequeued tells
        /// whether the buffer has left the queue, and only then must the caller release it.
        /// </summary>
        private bool GetOldestBufferForTracking(int pipelineID, out FAIM_SKEL_Buffer last_buffer, out bool last_buffer_dequeued)
        {
            last_buffer_dequeued = false;
            // Only positive ids are ever added as keys, so any id of 0 or below also ends here
            // through the ContainsKey check.
            if(!trackingHistorySkelBuffers.ContainsKey(pipelineID) || pipelineID == 0 || trackingHistorySkelBuffers.Count == 0)
            {
                last_buffer = new FAIM_SKEL_Buffer();
                return false;
            }

            // A queue can be empty only after an entry was dequeued and the new result never
            // reached the history, for example when inference threw; the pipeline still counts as
            // tracked.
            if(trackingHistorySkelBuffers[pipelineID].Count > 0)
            {
                // Below the limit the buffer stays queued and is only read. At or above the limit
                // it leaves the queue, and the caller must release it.
                if(trackingHistorySkelBuffers[pipelineID].Count < MaxTrackingHistorySize)
                {
                    last_buffer = trackingHistorySkelBuffers[pipelineID].Peek();
                }
                else
                {
                    // With a limit of 3, the first two calls after the first frame see counts 1
                    // and 2 and only peek the oldest; from then on the count is 3, the oldest is
                    // dequeued and the new result refills the queue to 3.
                    last_buffer = trackingHistorySkelBuffers[pipelineID].Dequeue();
                    last_buffer_dequeued = true;
                }
            }
            else
            {
                last_buffer = new FAIM_SKEL_Buffer();
            }

            return true;
        }

        private bool AddTrackingResultToHistory(int pipelineID, ref FAIM_SKEL_Buffer current_skeletons_buffer)
        {
            // Pipeline 0 and negative ids are never stored, so their result buffers are always
            // released in the caller's finally block.
            if (pipelineID > 0)
            {
                if (!trackingHistorySkelBuffers.ContainsKey(pipelineID))
                {
                    trackingHistorySkelBuffers.Add(pipelineID, new Queue<FAIM_SKEL_Buffer>());
                }
                
                // The struct copy carries the native pointers, so the queue now owns that memory
                // and the caller must not release it.
                trackingHistorySkelBuffers[pipelineID].Enqueue(current_skeletons_buffer);
                return true;
            }

            return false;
        }

        public void RunInference(ref Bitmap inputImage, int nNetworkHeight, out List<SkeletonKeypoints> skeletons, int pipelineID = 0)
        {
            // The wrapper supplies the FAIMImage given to native code and is disposed when the
            // method ends, after the native call has returned.
            using (var imageData = new ImageDataWrapper(inputImage))
            {
                FAIM_SKEL_Buffer skeletonsBuffer = new FAIM_SKEL_Buffer();

                FAIM_SKEL_Buffer last_buffer;
                bool last_buffer_dequeued;
                // The reference frame is chosen before inference; once dequeued here it is gone
                // from the queue even if inference later fails.
                bool got_last_buffer = GetOldestBufferForTracking(pipelineID, out last_buffer, out last_buffer_dequeued);

                bool added_to_history = false;
                try
                {
                    ErrorHandler.Handle(SkeletonTrackingNativeMethods.FAIM_SKEL_inference_from_input(Handle, imageData.image, nNetworkHeight, out skeletonsBuffer));
                    // Runs before the copy below, so the ids copied out are the ones after
                    // matching against the reference frame.
                    if(got_last_buffer)
                    {
                        SkeletonTrackingNativeMethods.FAIM_SKEL_update_id(Handle, last_buffer, skeletonsBuffer);
                    }
                    // Stored before copying; the copy only reads the buffer, so the history entry
                    // stays valid for the next call.
                    added_to_history = AddTrackingResultToHistory(pipelineID, ref skeletonsBuffer);
                    skeletons = new List<SkeletonKeypoints>();
                    for (int index = 0; index < skeletonsBuffer.numSkeletons; ++index)
                    {
                        // skeletons points to a contiguous array of FAIM_SKEL_KeypointsBuffer
                        // structs. In a 64-bit process the struct is 4 + 4 + 3 × 8 = 32 bytes, so
                        // skeleton 2 is read at offset 64.
                        int keypointsBufferSize = Marshal.SizeOf(typeof(FAIM_SKEL_KeypointsBuffer));
                        var currentSkeleton = (FAIM_SKEL_KeypointsBuffer)Marshal.PtrToStructure(skeletonsBuffer.skeletons + index * keypointsBufferSize, typeof(FAIM_SKEL_KeypointsBuffer));

                        int nJoints = currentSkeleton.numKeyPoints;

                        SkeletonKeypoints currentSkeletonKeypoints = new SkeletonKeypoints();
                        currentSkeletonKeypoints.listJoints = new List<Coordinate>();
                        currentSkeletonKeypoints.listConfidences = new List<float>();
                        currentSkeletonKeypoints.id = currentSkeleton.id;

                        // Reads numKeyPoints floats from each of the three native arrays into
                        // managed lists, so nothing returned points into the native buffer, which
                        // may be released in finally.
                        unsafe
                        {
                            float* pX = (float*)currentSkeleton.keypoints_coord_x.ToPointer();
                            float* pY = (float*)currentSkeleton.keypoints_coord_y.ToPointer();
                            float* pConf = (float*)currentSkeleton.confidences.ToPointer();

                            for (int jointIdx = 0; jointIdx < nJoints; ++jointIdx)
                            {
                                Coordinate currentKeypoint = new Coordinate();
                                currentKeypoint.x = pX[jointIdx];
                                currentKeypoint.y = pY[jointIdx];

                                currentSkeletonKeypoints.listConfidences.Add(pConf[jointIdx]);
                                currentSkeletonKeypoints.listJoints.Add(currentKeypoint);
                            }
                        }

                        skeletons.Add(currentSkeletonKeypoints);
                    }
                }
                catch(Exception exc)
                {
                    System.Console.WriteLine("Skeleton Tracking Inference failed");
                    throw exc;
                }
                finally
                {
                    // The old buffer is freed only once it has left the queue; a peeked one stays
                    // queued. The new one is freed unless it went into history.
                    if(last_buffer_dequeued)
                    {
                        SkeletonTrackingNativeMethods.FAIM_SKEL_release_buffer(ref last_buffer);
                    }
                    if(!added_to_history)
                    {
                        SkeletonTrackingNativeMethods.FAIM_SKEL_release_buffer(ref skeletonsBuffer);
                    }
                }
            }
        }
        
        /// <summary>
        /// Releases the queued buffers natively and drops them. The next call for this pipeline
        /// starts with no reference frame, and ids are not matched against earlier frames.
        /// </summary>
        public void ClearTrackingHistory(int pipelineID)
        {
            Queue<FAIM_SKEL_Buffer> history;
            // An id with no history, including 0, falls through to Remove, which does nothing when
            // the key is absent.
            if (trackingHistorySkelBuffers.TryGetValue(pipelineID, out history))
            {
                while (history.Count > 0)
                {
                    FAIM_SKEL_Buffer buffer = history.Dequeue();
                    SkeletonTrackingNativeMethods.FAIM_SKEL_release_buffer(ref buffer);
                }
            }
            trackingHistorySkelBuffers.Remove(pipelineID);
        }

        /// <summary>
        /// Only submits the request tied to asyncRequestHandle. Results are collected, matched
        /// against history and copied by WaitForSkeletonResults with the same handle.
        /// </summary>
        public void StartSkeletonTrackingAsync(ref Bitmap inputImage, int nNetworkHeight, FaimSkeletonTrackingAsyncRequestHandle asyncRequestHandle, int pipelineID = 0)
        {
            using (var imageData = new ImageDataWrapper(inputImage))
            {
                try
                {
                    ErrorHandler.Handle(SkeletonTrackingNativeMethods.FAIM_SKEL_start_inference_async(Handle,
                                                                                     asyncRequestHandle,
                                                                                     imageData.image,
                                                                                     nNetworkHeight));
                }
                catch (Exception e)
                {
                    // The native error text is printed and the original exception is rethrown
                    // unchanged.
                    System.Console.WriteLine("Request to start skeleton tracking on the input image failed with the error: " + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Follows RunInference after the native wait. The reference frame is taken when the wait
        /// begins, so the pipelineID given here decides which history is used. timeout goes to the
        /// native side as its limit in milliseconds.
        /// </summary>
        public void WaitForSkeletonResults(FaimSkeletonTrackingAsyncRequestHandle asyncRequestHandle, int timeout, out List<SkeletonKeypoints> skeletons, int pipelineID = 0)
        {
            FAIM_SKEL_Buffer skeletonsBuffer = new FAIM_SKEL_Buffer();

            FAIM_SKEL_Buffer last_buffer;
            bool last_buffer_dequeued;
            bool got_last_buffer = GetOldestBufferForTracking(pipelineID, out last_buffer, out last_buffer_dequeued);

            bool added_to_history = false;
            try
            {
                ErrorHandler.Handle(SkeletonTrackingNativeMethods.FAIM_SKEL_wait_for_results(Handle,
                                                                           asyncRequestHandle,
                                                                           out skeletonsBuffer,
                                                                           timeout));
                if(got_last_buffer)
                {
                    SkeletonTrackingNativeMethods.FAIM_SKEL_update_id(Handle, last_buffer, skeletonsBuffer);
                }
                added_to_history = AddTrackingResultToHistory(pipelineID, ref skeletonsBuffer);


                skeletons = new List<SkeletonKeypoints>();
                // Same copy as in RunInference: numSkeletons of 0 gives an empty list, and every
                // value is copied before finally may release the buffer.
                for (int index = 0; index < skeletonsBuffer.numSkeletons; ++index)
                {
                    int keypointsBufferSize = Marshal.SizeOf(typeof(FAIM_SKEL_KeypointsBuffer));
                    var currentSkeleton = (FAIM_SKEL_KeypointsBuffer)Marshal.PtrToStructure(skeletonsBuffer.skeletons + index * keypointsBufferSize, typeof(FAIM_SKEL_KeypointsBuffer));

                    int nJoints = currentSkeleton.numKeyPoints;

                    SkeletonKeypoints currentSkeletonKeypoints = new SkeletonKeypoints();
                    currentSkeletonKeypoints.listJoints = new List<Coordinate>();
                    currentSkeletonKeypoints.listConfidences = new List<float>();
                    currentSkeletonKeypoints.id = currentSkeleton.id;

                    unsafe
                    {
                        float* pX = (float*)currentSkeleton.keypoints_coord_x.ToPointer();
                        float* pY = (float*)currentSkeleton.keypoints_coord_y.ToPointer();
                        float* pConf = (float*)currentSkeleton.confidences.ToPointer();

                        for (int jointIdx = 0; jointIdx < nJoints; ++jointIdx)
                        {
                            Coordinate currentKeypoint = new Coordinate();
                            currentKeypoint.x = pX[jointIdx];
                            currentKeypoint.y = pY[jointIdx];

                            currentSkeletonKeypoints.listConfidences.Add(pConf[jointIdx]);
                            currentSkeletonKeypoints.listJoints.Add(currentKeypoint);
                        }
                    }

                    skeletons.Add(currentSkeletonKeypoints);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Failure occured while waiting for skeleton tracking results.");
                throw e;
            }
            finally
            {
                // Same releases as in RunInference. The buffer added to history is not freed.
                if (last_buffer_dequeued)
                {
                    SkeletonTrackingNativeMethods.FAIM_SKEL_release_buffer(ref last_buffer);
                }
                if (!added_to_history)
                {
                    SkeletonTrackingNativeMethods.FAIM_SKEL_release_buffer(ref skeletonsBuffer);
                }
            }
        }


        /// <summary>
        /// Disposes the handle passed in; the caller's variable still refers to the disposed
        /// object.
        /// </summary>
        public void DisposeAsyncRequestHandle(ref FaimSkeletonTrackingAsyncRequestHandle asyncRequestHandle)
        {
            asyncRequestHandle.Dispose();
        }

        /// <summary>
        /// History queue for skeleton tracking results per pipeline ID.
        /// </summary>
        SortedDictionary<int, Queue<FAIM_SKEL_Buffer>> trackingHistorySkelBuffers;
    }
}
