/*
 * Declares the native structs and P/Invoke entry points of the skeleton tracking library. Every
 * import uses the Cdecl convention and returns a ReturnCode, most of which the wrapper passes to
 * ErrorHandler.Handle. Result buffers are filled natively and read through their pointers by the
 * wrapper. The wrapper hands each buffer back to FAIM_SKEL_release_buffer once it no longer keeps
 * it.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralnera.FAIM.SkeletonTracking
{
    /// <summary>
    /// Field order must match the native struct, since it is filled through an out parameter;
    /// skeletons points to numSkeletons consecutive FAIM_SKEL_KeypointsBuffer entries.
    /// </summary>
    public struct FAIM_SKEL_Buffer
    {
        public IntPtr skeletons;
        public int numSkeletons;
    };

    /// <summary>
    /// One native skeleton. Each of the three pointers leads to numKeyPoints floats that the
    /// wrapper reads by index, and id is read after FAIM_SKEL_update_id has run.
    /// </summary>
    public struct FAIM_SKEL_KeypointsBuffer
    {
        public int id;
        public int numKeyPoints;
        public IntPtr keypoints_coord_x;
        public IntPtr keypoints_coord_y;
        public IntPtr confidences;
    };

    /// <summary>
    /// A wrapper class to consume the native methods of the SkeletonTracking library
    /// </summary>
    static class SkeletonTrackingNativeMethods
    {
        /// <summary>
        /// CharSet.Ansi marshals the activation key file path as a single-byte string.
        /// </summary>
        [DllImport("faim_skeleton_tracking.dll", EntryPoint = "FAIM_SKEL_create_handle", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern ReturnCode FAIM_SKEL_create_handle(out IntPtr skeletonTrackingHandle, string activationKey);

        /// <summary>
        /// No CharSet is given, so the model path uses the DllImport default, which is also ANSI.
        /// </summary>
        [DllImport("faim_skeleton_tracking.dll", EntryPoint = "FAIM_SKEL_load_model", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_SKEL_load_model(FaimSafeSkeletonTrackingHandle handle, Target_Compute_Device targetDevice, string pathToDNNModel);

        [DllImport("faim_skeleton_tracking.dll", EntryPoint = "FAIM_SKEL_create_async_request_handle", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_SKEL_create_async_request_handle(FaimSafeSkeletonTrackingHandle handle, out IntPtr asyncRequestHandle);

        /// <summary>
        /// The caller owns the filled buffer afterwards; it must go back through
        /// FAIM_SKEL_release_buffer or stay in the tracking history.
        /// </summary>
        [DllImport("faim_skeleton_tracking.dll", EntryPoint = "FAIM_SKEL_inference_from_input", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_SKEL_inference_from_input(FaimSafeSkeletonTrackingHandle handle, FAIMImage inputImage, Int32 nNetworkHeight, out FAIM_SKEL_Buffer skeletonsBuffer);

        [DllImport("faim_skeleton_tracking.dll", EntryPoint = "FAIM_SKEL_start_inference_async", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_SKEL_start_inference_async(FaimSafeSkeletonTrackingHandle handle, FaimSkeletonTrackingAsyncRequestHandle asyncRequestHandle, FAIMImage inputImage, Int32 nNetworkHeight);

        /// <summary>
        /// nTimeOutMs is the wait limit in milliseconds, passed through unchanged from
        /// WaitForSkeletonResults.
        /// </summary>
        [DllImport("faim_skeleton_tracking.dll", EntryPoint = "FAIM_SKEL_wait_for_results", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_SKEL_wait_for_results(FaimSafeSkeletonTrackingHandle handle, FaimSkeletonTrackingAsyncRequestHandle asyncRequestHandle, out FAIM_SKEL_Buffer skeletonsBuffer, int nTimeOutMs);

        [DllImport("faim_skeleton_tracking.dll", EntryPoint = "FAIM_SKEL_release_buffer", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_SKEL_release_buffer(ref FAIM_SKEL_Buffer outputBuffer);

        /// <summary>
        /// Both destroy functions take the raw pointer by reference and serve as the release
        /// callbacks given to the safe handle classes.
        /// </summary>
        [DllImport("faim_skeleton_tracking.dll", EntryPoint = "FAIM_SKEL_destroy_async_request_handle", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_SKEL_destroy_async_request_handle(ref IntPtr asyncRequestHandle);

        [DllImport("faim_skeleton_tracking.dll", EntryPoint = "FAIM_SKEL_destroy_handle", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_SKEL_destroy_handle(ref IntPtr skeletonTrackingHandle);

        /// <summary>
        /// Both buffers pass by value, which copies only the pointer and count; anything the native
        /// side writes goes into the same skeleton memory the wrapper reads next.
        /// </summary>
        [DllImport("faim_skeleton_tracking.dll", EntryPoint = "FAIM_SKEL_update_id", CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_SKEL_update_id(FaimSafeSkeletonTrackingHandle handle, FAIM_SKEL_Buffer lastSkeletonsBuffer, FAIM_SKEL_Buffer currentSkeletonsBuffer);
    }
}
