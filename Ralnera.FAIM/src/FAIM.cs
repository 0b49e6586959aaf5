using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace Ralnera.FAIM
{
    /// <summary>
    /// Base class to have a custom destructor
    /// for SafeHandle types.
    /// </summary>
    public class BaseSafeHandle : SafeHandle
    {
        /// <summary>
        /// The base class is created with a zero handle and ownsHandle=true, and then takes the
        /// real pointer through SetHandle. From that point ReleaseHandle is responsible for
        /// destroying it.
        /// </summary>
        public BaseSafeHandle(IntPtr handle, DestroyHandle destroyHandle) : base(IntPtr.Zero, true)
        {
            SetHandle(handle);
            // Stores the native destroy function that ReleaseHandle calls exactly once, when the
            // SafeHandle is disposed or finalized.
            _destroyHandle = destroyHandle;
        }

        /// <summary>
        /// Signature of the underlying API custom destroy function
        /// </summary>
        /// <param name="handle"> handle to be destroyed.</param>
        /// <returns> <c>FAIM_EC_SUCCESS</c> if the destruction was successful, another return code otherwise </returns>
        public delegate ReturnCode DestroyHandle(ref IntPtr handle);

        protected DestroyHandle _destroyHandle;

        public override bool IsInvalid
        {
            // A zero pointer means the native create call produced no handle. ReleaseHandle is not
            // called for such a handle.
            get { return handle == IntPtr.Zero; }
        }

        /// <summary>
        /// When the garbage collector destroys the handle it invokes the given _destroyHandle function.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            // The destroy function takes the handle by ref so the native side can clear it. A
            // non-success code turns into a false return, which the runtime reports as a failed
            // release.
            return _destroyHandle(ref handle) == ReturnCode.FAIM_EC_SUCCESS;
        }
    }

    /// <summary>
    /// Class representing a SafeHandle for the Api type.
    /// </summary>
    public class FaimSafeHandle : BaseSafeHandle
    {
        public FaimSafeHandle(IntPtr handle) : base(handle, NativeMethods.FAIM_destroy_handle)
        {}
    }

    /// <summary>
    /// Class representing a SafeHandle for the AsyncRequestHandle type.
    /// </summary>
    public class FaimAsyncRequestHandle : BaseSafeHandle
    {
        public FaimAsyncRequestHandle(IntPtr asyncHandle) : base(asyncHandle, NativeMethods.FAIM_destroy_async_inference_handle)
        {}
    }

    #region ConversionMethods
    /// <summary>
    /// Static conversion methods
    /// </summary>
    static class ConversionMethods
    {
        /// <summary>
        /// Convert the native FAIM_Buffer to a managed buffer. A copy is made during this step, such
        /// that the underlying resources in the native library can be freed.
        /// </summary>
        internal static unsafe Buffer CopyToManaged(FAIM_Buffer buffer)
        {
            Buffer managedBuffer;
            managedBuffer.layout = (MemoryOrder)buffer.bufferLayout;
            if (managedBuffer.layout == MemoryOrder.FAIM_HWC)
            {
                // The managed array keeps the same axis order as the native layout, so the index
                // order matches the memory order and the copy loops below walk memory
                // sequentially.
                managedBuffer.buffer = new float[buffer.nHeight, buffer.nWidth, buffer.nChannels];
            }
            else if (managedBuffer.layout == MemoryOrder.FAIM_CWH)
            {
                managedBuffer.buffer = new float[buffer.nChannels, buffer.nWidth, buffer.nHeight];
            }
            else if (managedBuffer.layout == MemoryOrder.FAIM_CHW)
            {
                managedBuffer.buffer = new float[buffer.nChannels, buffer.nHeight, buffer.nWidth];
            }
            else
            {
                throw new GeneralError("Unknown memory layout");
            }

            managedBuffer.layername = buffer.cLayerName;

            // Reads the native float data in place; the pointer is only valid until the engine
            // releases the output buffer, so every caller must finish this copy before
            // FAIM_release_output_buffer.
            var buffPtr = (float*)buffer.fpBuffer.ToPointer();
            if (managedBuffer.layout == MemoryOrder.FAIM_HWC)
            {
                // Row-major HWC strides in floats. For a 4x5 buffer with 3 channels the strides
                // are 15 and 3, so element (2,1,0) sits at 2*15 + 1*3 + 0 = 33.
                int[] strides = new[] {
                                        buffer.nWidth * buffer.nChannels,
                                        buffer.nChannels
                                    };

                for (int i = 0; i < buffer.nHeight; i++)
                    for (int j = 0; j < buffer.nWidth; j++)
                        for (int k = 0; k < buffer.nChannels; k++)
                        {
                            managedBuffer.buffer[i, j, k] = buffPtr[i * strides[0] + j * strides[1] + k];
                        }
            }
            else if (managedBuffer.layout == MemoryOrder.FAIM_CWH)
            {
                // In CWH the height index moves fastest. With 3 channels, width 5 and height 4 the
                // strides are 20 and 4, so element (1,2,3) sits at 1*20 + 2*4 + 3 = 31.
                int[] strides = new[] {
                                        buffer.nWidth * buffer.nHeight,
                                        buffer.nHeight
                                    };

                for (int c = 0; c < buffer.nChannels; c++)
                    for (int w = 0; w < buffer.nWidth; w++)
                        for (int h = 0; h < buffer.nHeight; h++)
                        {
                            managedBuffer.buffer[c, w, h] = buffPtr[c * strides[0] + w * strides[1] + h];
                        }
            }
            else if (managedBuffer.layout == MemoryOrder.FAIM_CHW)
            {
                // In CHW the width index moves fastest. With 3 channels, height 4 and width 5 the
                // strides are 20 and 5, so element (1,2,3) sits at 1*20 + 2*5 + 3 = 33.
                int[] strides = new[] {
                                        buffer.nHeight * buffer.nWidth,
                                        buffer.nWidth
                                    };

                for (int c = 0; c < buffer.nChannels; c++)
                    for (int h = 0; h < buffer.nHeight; h++)
                        for (int w = 0; w < buffer.nWidth; w++)
                        {
                            managedBuffer.buffer[c, h, w] = buffPtr[c * strides[0] + h * strides[1] + w];
                        }
            }
            else
            {
                throw new GeneralError("Unknown memory layout");
            }

            return managedBuffer;
        }
    }
    #endregion

    #region ExceptionWrappers
    /// <summary>
    /// General error
    /// </summary>
    public class GeneralError : Exception
    {
        public GeneralError() { }
        public GeneralError(string message) : base(message)
        {
            // Each of these exception constructors also writes its message to the console, so a
            // message appears even if the exception is caught silently.
            System.Console.WriteLine(message);
        }
        public GeneralError(string message, Exception inner)
            : base(message, inner)
        {
            System.Console.WriteLine(message);
        }
    }

    /// <summary>
    /// Wrapper class for the ActivationKeyError
    /// </summary>
    public class ActivationKeyError : Exception
    {
        public ActivationKeyError() { }
        public ActivationKeyError(string message) : base(message)
        {
            System.Console.WriteLine(message);
        }
        public ActivationKeyError(string message, Exception inner)
            : base(message, inner)
        {
            System.Console.WriteLine(message);
        }
    }

    public class NotImplementedError : Exception
    {
        public NotImplementedError() { }
        public NotImplementedError(string message) : base(message)
        {
            System.Console.WriteLine(message);
        }
        public NotImplementedError(string message, Exception inner)
            : base(message, inner)
        { }
    }
    #endregion

    #region ErrorHandler
    /// <summary>
    /// Error handling including throwing exceptions in case of non zero admissible return values.
    /// </summary>
    public static class ErrorHandler
    {
        /// <summary>
        /// Turns every non-success code into an exception. Codes with no dedicated case, such as
        /// FAIM_EC_INVALID_ARGUMENT and FAIM_EC_TIMEOUT, become a GeneralError naming the code.
        /// </summary>
        public static void Handle(ReturnCode returnCode)
        {
            if (returnCode == ReturnCode.FAIM_EC_SUCCESS)
            {
                return;
            }
            else if (returnCode == ReturnCode.FAIM_EC_ERROR)
            {
                throw new GeneralError("FAIM Error");
            }
            else if (returnCode == ReturnCode.FAIM_EC_INVALID_ACTIVATION_KEY)
            {
                throw new ActivationKeyError("Invalid Activation Key");
            }
            else if (returnCode == ReturnCode.FAIM_EC_ACTIVATION_FAILED)
            {
                throw new ActivationKeyError("Activation failed");
            }
            else if (returnCode == ReturnCode.FAIM_EC_NOT_IMPLEMENTED)
            {
                throw new NotImplementedError("Method is not implemented");
            }
            else if (returnCode == ReturnCode.FAIM_EC_FILE_DOES_NOT_EXIST)
            {
                throw new GeneralError("File not found error thrown.");
            }
            else
            {
                throw new GeneralError(string.Format("No C# handler provided for error code {0}", Enum.GetName(typeof(ReturnCode), returnCode)));
            }
        }
    }
    #endregion

    #region ImageDataWrapper
    /// <summary>
    /// Image data holder class that is responsible for ownership of an FAIMImage. Needs to call
    /// the underlying API to make sure an FAIMImage can be passed to the native interface.
    /// </summary>
    public class ImageDataWrapper : IDisposable
    {
        /// <summary>
        /// Value 0 matches MemoryOrder.FAIM_HWC. Input images are always sent to the native side
        /// row-major with interleaved channels.
        /// </summary>
        private const int FAIM_IL_HWC = 0;
        private const int FAIM_IMAGE_RGB_CHANNELS = 3;
        private const int FAIM_IMAGE_GRAY_CHANNELS = 1;

        bool disposed = false;
        FAIMImage faimImage;

        /// <summary>
        /// Retrieve the underlying FAIMImage (native type).
        /// </summary>
        public FAIMImage image
        {
            get { return faimImage; }
        }
        public ImageDataWrapper(Bitmap bitmap)
        {
            faimImage.imageLayout = FAIM_IL_HWC;
            // Only 24bpp RGB and 8bpp indexed bitmaps are accepted. An indexed bitmap is copied as
            // raw palette indices, one byte per pixel, and no palette lookup is done.
            faimImage.nChannels = 0;

            if (bitmap.PixelFormat == PixelFormat.Format24bppRgb)
                faimImage.nChannels = FAIM_IMAGE_RGB_CHANNELS;
            else if (bitmap.PixelFormat == PixelFormat.Format8bppIndexed)
                faimImage.nChannels =  FAIM_IMAGE_GRAY_CHANNELS;
            else
                throw new System.ArgumentException("The Input Bitmap has unsupported format");

            // The lock keeps the pixel data pinned at Scan0 while it is copied. It is released on
            // both the success path and the failure path.
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);

            faimImage.nWidth = bitmap.Width;
            faimImage.nHeight = bitmap.Height;

            try
            {
                // Destination rows are packed with no padding: width * channels bytes per row. For
                // a 640x480 RGB bitmap this is 640*3*480 = 921600 bytes.
                faimImage.data = Marshal.AllocHGlobal(bitmap.Height * bitmap.Width * faimImage.nChannels);

                IntPtr Scan0 = data.Scan0;
                int stride = data.Stride;
                // Row length in the packed destination. It differs from the source stride whenever
                // the bitmap rows are padded.
                int nBytes = faimImage.nChannels * bitmap.Width;

                for (var rowCounter = 0; rowCounter < bitmap.Height; rowCounter++)
                {
                    // Copies one row at a time because GDI+ pads each source row to Stride bytes,
                    // usually a multiple of 4. A 5-pixel RGB row holds 15 data bytes but has a
                    // stride of 16. The padding is left out so the native image is tightly packed.
                    NativeMethods.memcpy(faimImage.data + rowCounter * nBytes, Scan0 + rowCounter * stride, data.Width * faimImage.nChannels);
                }
            }
            catch (Exception e)
            {
                // Unlocks before rethrowing so the bitmap stays usable. `throw e` resets the
                // exception's stack trace to this line.
                bitmap.UnlockBits(data);
                throw e;
            }
            bitmap.UnlockBits(data);
        }

        public void Dispose()
        {
            CleanUp();
            GC.SuppressFinalize(this);
        }

        ~ImageDataWrapper()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            if (!disposed)
            {
                // The native image data belongs to this wrapper, so it must outlive any native
                // call that reads it. In its callers, the `using` block spans the native
                // call.
                Marshal.FreeHGlobal(faimImage.data);
            }

            // Setting the flag after the check makes CleanUp idempotent, so Dispose followed by
            // the finalizer frees the memory only once.
            disposed = true;
        }
    }
    #endregion

    #region DisposableApi
    /// <summary>
    /// Specialization of the disposable pattern for the Api class types.
    /// </summary>
    public class DisposableApi<T> : IDisposable where T : BaseSafeHandle
    {
        protected T Handle;
        protected bool Disposed = false;

        public void Dispose()
        {
            CleanUp(true);
            GC.SuppressFinalize(this);
        }

        private void CleanUp(bool disposing)
        {
            // Only managed disposal releases the SafeHandle here. When finalizing, the SafeHandle
            // has its own finalizer and runs ReleaseHandle on its own.
            if (!Disposed)
            {
                if (disposing)
                {
                    if (Handle != null && !Handle.IsInvalid)
                    {
                        Handle.Dispose();
                    }
                }
            }

            // Marked disposed even on the finalizer path, so later calls do nothing.
            Disposed = true;
        }

        ~DisposableApi()
        {
            CleanUp(false);
        }
    }
    #endregion

    /// <summary>
    /// Provide a managed API class simplifying the usage of the FAIM API in
    /// C#.
    /// </summary>
    public class Api : DisposableApi<FaimSafeHandle>
    {
        public Api(Plugin plugin, string activationKeyFile)
        {
            IntPtr handle = new IntPtr();
            // The native call writes the session pointer. The handle is wrapped only after
            // ErrorHandler accepts the return code, so a failed create never produces a
            // FaimSafeHandle.
            ReturnCode returnCode = NativeMethods.FAIM_create_handle(out handle, plugin, activationKeyFile);
            if(returnCode == ReturnCode.FAIM_EC_FILE_DOES_NOT_EXIST){
                // Adds a console hint for the missing key file before ErrorHandler throws
                // GeneralError for this code.
                System.Console.WriteLine("Activation key does not exist. Please try again with a valid key.");
            }
            ErrorHandler.Handle(returnCode);
            Handle = new FaimSafeHandle(handle);
        }

        /// <summary>
        /// Creates an async inference handle that is needed for RequestInference
        /// and WaitForResult.
        /// </summary>
        /// <returns>
        /// The async request handle
        /// </returns>
        public FaimAsyncRequestHandle CreateAsyncRequestHandle()
        {
            IntPtr asyncRequestHandle = new IntPtr();
            // A new async handle is tied to this session, and the caller owns its disposal.
            ErrorHandler.Handle(NativeMethods.FAIM_create_async_inference_handle(Handle, out asyncRequestHandle));
            return new FaimAsyncRequestHandle(asyncRequestHandle);
        }

        /// <summary>
        /// initialise the logger based on the Logging Level
        /// </summary>
        public static void InitialiseLogging(LogLevel loggingLevel, bool bWriteToConsole, bool bWriteToFile)
        {
            ReturnCode returnCode = NativeMethods.FAIM_initialise_logging(loggingLevel, bWriteToConsole, bWriteToFile);
            // A logging failure is reported on the console only; this method never throws.
            if (returnCode != ReturnCode.FAIM_EC_SUCCESS)
            {
                System.Console.WriteLine("Logging was not initialized. Error code " + returnCode.ToString());
                // no Exception here, since we want the Success and Fail path of logging to stay in
                // order. We use only an additional Console print when no logging is possible.
            }
        }

        /// <summary>
        /// Load and initialise a model from a model file and a target device.
        /// </summary>
        public void LoadModel(Target_Compute_Device device, string pathToDNNModel)
        {
            ErrorHandler.Handle(NativeMethods.FAIM_load_model(Handle, device, pathToDNNModel));
        }

        /// <summary>
        /// Synchronously perform an inference and retrieve the results including resource release.
        /// </summary>
        public void InferResults(Bitmap inputImage, out Buffer[] buffers)
        {
            using (ImageDataWrapper bitmapWrapper = new ImageDataWrapper(inputImage))
            {
                // Zero-initialized, so the release in finally sees a null buffers pointer and a
                // count of 0 if the native call fails before writing output.
                FAIM_OutputBuffer nativeBuffer = new FAIM_OutputBuffer();
                try
                {
                    ErrorHandler.Handle(NativeMethods.FAIM_infer_and_get_result_sync(Handle, bitmapWrapper.image, out nativeBuffer));

                    // With zero output buffers this gives an empty array.
                    buffers = new Buffer[nativeBuffer.nNumberOfOutputBuffers];
                    for (int i = 0; i < nativeBuffer.nNumberOfOutputBuffers; i++)
                    {
                        // Walks the native array of FAIM_Buffer structs by their marshaled size.
                        // Each struct is copied to managed memory before its float data is read.
                        FAIM_Buffer innerBuffer = (FAIM_Buffer)Marshal.PtrToStructure(nativeBuffer.buffers + i * Marshal.SizeOf(typeof(FAIM_Buffer)), typeof(FAIM_Buffer));
                        buffers[i] = ConversionMethods.CopyToManaged(innerBuffer);
                    }
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Inference failed");
                    // `throw e` discards the original stack trace.
                    throw e;
                }
                finally
                {
                    // Runs on both success and failure. By this point every Buffer has been copied
                    // to managed arrays, so releasing the native memory invalidates none of them.
                    NativeMethods.FAIM_release_output_buffer(ref nativeBuffer);
                }
            }
        }

        /// <summary>
        /// Request an Inference using the with the Async Request Handle provided
        /// </summary>
        public void RequestInference(ref Bitmap bitmap, ref FaimAsyncRequestHandle asyncRequestHandle)
        {
            using (ImageDataWrapper bitmapWrapper = new ImageDataWrapper(bitmap))
            {
                // The image memory is freed when this `using` block ends, right after the request
                // call returns.
                ReturnCode res = NativeMethods.FAIM_request_inference(Handle, asyncRequestHandle, bitmapWrapper.image);
                try
                {
                    // Wrapped in try only so the error message is printed before the exception is
                    // rethrown with its stack intact.
                    ErrorHandler.Handle(res);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Requesting an async inference failed with the error: " + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Wait for the result to be ready until a timeout. In case there is no timeout,
        /// set the value of the timeout to <c>0</c>
        /// </summary>
        /// <param name="timeout"> timeout in ms. Set to 0 for an indefinite
        ///                        wait</param>
        /// <param name="buffers"> Output model inference buffers</param>
        public void WaitForResult(ref FaimAsyncRequestHandle asyncRequestHandle, int timeout, out Buffer[] buffers)
        {
            FAIM_OutputBuffer nativeBuffer;
            // Timeout is in milliseconds, and 0 means wait indefinitely. FAIM_EC_TIMEOUT has no
            // dedicated case in ErrorHandler, so it surfaces as a GeneralError.
            ErrorHandler.Handle(NativeMethods.FAIM_wait_for_result(Handle, asyncRequestHandle, out nativeBuffer, timeout));

            // The native output buffer is copied here and then released, as in InferResults,
            // since the caller never sees it.
            try
            {
                buffers = new Buffer[nativeBuffer.nNumberOfOutputBuffers];
                for (int i = 0; i < nativeBuffer.nNumberOfOutputBuffers; i++){
                        FAIM_Buffer innerBuffer = (FAIM_Buffer)Marshal.PtrToStructure(nativeBuffer.buffers + i * Marshal.SizeOf(typeof(FAIM_Buffer)), typeof(FAIM_Buffer));
                        buffers[i] = ConversionMethods.CopyToManaged(innerBuffer);
                }
            }
            finally
            {
                NativeMethods.FAIM_release_output_buffer(ref nativeBuffer);
            }
        }

        /// <summary>
        /// Wait for the native result to be ready until a timeout. In case there is no timeout,
        /// set the value of the timeout to <c>0</c>
        /// </summary>
        /// <param name="timeout"> timeout in ms. Set to 0 for an indefinite
        ///                        wait</param>
        /// <returns> <c>FAIM_EC_SUCCESS</c> if no error occured. </returns>
        /// <param name="nativeOutputBuffer"> Native output model inference buffer</param> 
        public ReturnCode WaitForResultNative(FaimAsyncRequestHandle asyncRequestHandle, int timeout, out FAIM_OutputBuffer nativeOutputBuffer)
        {
            // Returns the raw code without throwing. The caller must pass the result to
            // ReleaseOutputBuffer when it is done.
            return NativeMethods.FAIM_wait_for_result(Handle, asyncRequestHandle, out nativeOutputBuffer, timeout);
        }

        /// <summary>
        /// Release the native output buffer that was obtained from WaitForResultNative.
        /// </summary>
        /// <param name="nativeOutputBuffer"> Native output model inference buffer</param>
        public ReturnCode ReleaseOutputBuffer(ref FAIM_OutputBuffer nativeOutputBuffer)
        {
            return NativeMethods.FAIM_release_output_buffer(ref nativeOutputBuffer);
        }

        /// <summary>
        /// Explicitly Dispose of the entire async request handle manually.
        /// 
        /// Be very careful when disposing of the entire async request handle (rather than just the output
        /// buffer), as it ties up how and when the underlying data associated with that handle is released
        /// and reassigned to outstanding memory addresses where allocations are assigned. Only use this if
        /// absolutely necessary.
        /// </summary>
        /// <param name="asyncRequestHandle"> async Request Handle that are used for requesting an asyncronous inference</param>
        public void DisposeAsyncRequestHandle(ref FaimAsyncRequestHandle asyncRequestHandle)
        {
            // Runs FAIM_destroy_async_inference_handle through the SafeHandle. Once disposed, the
            // handle cannot be passed to another request or wait call.
            asyncRequestHandle.Dispose();
        }
    }

    #region FAIM_Structs

    /// <summary>
    /// Managed model inference buffer. This buffer is a copy of the
    /// native buffer
    /// </summary>
    public struct Buffer
    {
        public float[,,] buffer;
        public MemoryOrder layout;
        public string layername;
    }

    /// <summary>
    /// Data type of buffer in the Model.
    /// </summary>
    public enum DataType
    {
        FAIM_UINT8,
        FAIM_INT8,
        FAIM_UINT16,
        FAIM_INT16,
        FAIM_FLOAT16,
        FAIM_FLOAT32,
        FAIM_FLOAT64
    }

    /// <summary>
    /// Wrapper type for an FAIM image containing the image itself together
    /// with some meta data.
    /// </summary>
    public struct FAIMImage
    {
        /// <summary>
        /// Field order and types define the native struct layout that the P/Invoke calls pass by
        /// value.
        /// </summary>
        public IntPtr data;
        public int dataType;
        public int nWidth;
        public int nHeight;
        public int nChannels;
        public int nStride;
        public int imageLayout;
    }

    /// <summary>
    /// Layout of the inference buffer (Array element in the result),
    /// Buffer data
    /// Buffer size
    /// Buffer width
    /// Buffer height
    /// Buffer channels
    /// Buffer Layout
    /// </summary>
    public struct FAIM_Buffer
    {
        public IntPtr fpBuffer;
        public int nBufferSize;
        public int nWidth;
        public int nHeight;
        public int nChannels;
        public int bufferLayout;
        /// <summary>
        /// Marshaled as a string field. PtrToStructure copies the text into a managed string, so it
        /// does not depend on the native buffer staying alive.
        /// </summary>
        public string cLayerName;
    }

    /// <summary>
    /// Wrapper type for a model inference output buffer.
    /// </summary>
    public struct FAIM_OutputBuffer
    {
        public IntPtr buffers;
        public int nNumberOfOutputBuffers;
    }

    /// <summary>
    /// Logging levels recognized by the FAIM logger.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Numbering starts at 1 and must match the native logger levels.
        /// </summary>
        FAIM_LL_DEBUG = 1,
        FAIM_LL_INFO,
        FAIM_LL_WARNING,
        FAIM_LL_ERROR,
        FAIM_LL_FATAL
    }

    /// <summary>
    /// Memory layout of buffers.
    /// </summary>
    public enum MemoryOrder
    {
        /// <summary>
        /// The values must match the native layout codes, because CopyToManaged casts bufferLayout
        /// directly to this enum.
        /// </summary>
        FAIM_HWC = 0,
        FAIM_CWH,
        FAIM_CHW
    }

    /// <summary>
    /// Inference plugin.
    /// NOTE: Add new types above UNIMPLEMENTED_PLUGIN.
    /// **DO NOT** - Explicitly assign enums a value (i.e. `a = 2`). We need to be able to do a cast on deserialize
    /// and if no plugin directory is specified it will fall into the unimplemented plugin category.
    /// Not defining these makes .net do it for us implicitly, AND FOLLOW THE BELOW ORDER FROM TOP TO BOTTOM.
    /// </summary>
    public enum Plugin
    {
        /// <summary>
        /// Passed to the native create call by value, so its position must match the native plugin
        /// numbering.
        /// </summary>
        FAIM_INTEL_PLUGIN,
        FAIM_UNIMPLEMENTED_PLUGIN
    }

    /// <summary>
    /// Inference error codes.
    /// </summary>
    public enum ReturnCode
    {
        /// <summary>
        /// The order sets the numeric values the native library returns. Reordering breaks the
        /// mapping done by ErrorHandler.
        /// </summary>
        FAIM_EC_SUCCESS,
        FAIM_EC_ERROR,
        FAIM_EC_FILE_DOES_NOT_EXIST,
        FAIM_EC_INVALID_ARGUMENT,
        FAIM_EC_INVALID_ACTIVATION_KEY,
        FAIM_EC_TIMEOUT,
        FAIM_EC_ACTIVATION_FAILED,
        FAIM_EC_NOT_IMPLEMENTED
    }

    /// <summary>
    /// Targeted compute device.
    /// </summary>
    public enum Target_Compute_Device
    {
        /// <summary>
        /// Passed by value to FAIM_load_model, so the numbering must match the native device codes.
        /// </summary>
        FAIM_TCD_CPU = 0,
        FAIM_TCD_GPU,
        FAIM_TCD_MYRIAD
    }

    #endregion

    #region NativeMethods
    /// <summary>
    /// C# wrapper around the native code provided in faim.h
    /// Basically an include file to the native library supplied.
    /// </summary>
    static class NativeMethods
    {
        private const string dllName = "faim.dll";

        /// <summary>
        /// Used for row copies from locked bitmaps into unmanaged memory. The count is in bytes.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr memcpy(IntPtr dest, IntPtr src, int count);

        #region API
        /// <summary>
        /// Creates an inference handle for a specific plugin.
        /// </summary>
        /// <param name="handle">
        ///   handle to the FAIM session.
        /// </param>
        /// <param name="plugin">
        ///   Specific Plugin.
        /// </param>
        /// <param name="activationKeyFile">
        ///   activation key file with the expected signature - See FAIM Documentation on
        ///   how to acquire an activation key file.
        /// </param>
        /// <returns>
        ///   <c>FAIM_EC_SUCCESS</c> if everything is configured successfully. Otherwise
        ///    one of the constants in #FAIM_EC.
        /// </returns>
        [DllImport(dllName, CharSet = CharSet.Ansi)]
        internal static extern ReturnCode FAIM_create_handle(out IntPtr handle, Plugin plugin, string activationKeyFile);

        /// <summary>
        /// Create an inference handle that can be used to determine if
        /// an asynchronous inference request has completed.
        /// </summary>
        /// <param name="handle"> handle to the FAIM session.</param>
        /// <param name="asyncRequestHandle"> internal handle to obtain the actual
        ///   results for the inference request.</param>
        /// <returns>
        ///   <c>FAIM_EC_SUCCESS</c> if everything is configured successfully. Otherwise
        ///    one of the constants in #FAIM_EC.
        /// </returns>
        [DllImport(dllName)]
        internal static extern ReturnCode FAIM_create_async_inference_handle(FaimSafeHandle handle, out IntPtr asyncRequestHandle);
        #endregion

        /// <summary>
        /// Load the inference model (*.bin/*.xml).
        /// This call loads the inference model and fully initialise all variables to be able to run inferences.
        /// </summary>
        /// <param name="handle"> handle to the FAIM session.</param>
        /// <param name="eTargetComputeDevice"> target hardware where the inferences are executed.</param>
        /// <param name="pathToDNNModel"> path to the folder containing the model (*.bin/*.xml)</param>
        /// <returns>
        ///   <c>FAIM_EC_SUCCESS</c> if everything is configured successfully. Otherwise
        ///    one of the constants in #FAIM_EC.
        /// </returns>
        [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_load_model(FaimSafeHandle handle, Target_Compute_Device eTargetComputeDevice, string pathToDNNModel);

        /// <summary>
        /// Inference method that synchroniously executes the inference of a given input data.
        /// </summary>
        /// <param name="handle"> handle to the FAIM session.</param>
        /// <param name="inputImage"> Input image to be inferred.</param>
        /// <param name="outputDataBuffer"> Output data of the inference. It contains an array of buffers and a
        ///   int value defining the number of output buffers.
        /// </param>
        /// <returns>
        ///   <c>FAIM_EC_SUCCESS</c> if everything is configured successfully. Otherwise
        ///    one of the constants in #FAIM_EC.
        /// </returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_infer_and_get_result_sync(FaimSafeHandle handle, FAIMImage inputImage, out FAIM_OutputBuffer outputDataBuffer);

        /// <summary>
        /// Requests an inference with the given input image without waiting for the results to be ready.
        /// </summary>
        /// <param name="handle"> handle to the FAIM session.</param>
        /// <param name="asyncRequestHandle"> async inference request handle  (#FaimAsyncRequestHandle).</param>
        /// <param name="inputImage"> Input image to be inferred.</param>
        /// <returns>
        ///   <c>FAIM_EC_SUCCESS</c> if everything is configured successfully. Otherwise
        ///    one of the constants in #FAIM_EC.
        /// </returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_request_inference(FaimSafeHandle handle, FaimAsyncRequestHandle asyncRequestHandle, FAIMImage inputImage);

        /// <summary>
        /// Destroys a handle to the FAIM session and releases all resources. After this call all resources
        /// will be relased and the loaded model needs to be loaded again.
        /// </summary>
        /// <param name="handle"> handle to the FAIM session.</param>
        /// <returns>
        ///   <c>FAIM_EC_SUCCESS</c> if all resources are released successfully. Otherwise one of the constants in #FAIM_EC.
        /// </returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_destroy_handle(ref IntPtr handle);

        /// <summary>
        /// Destroys the inference handle allocated by the user ( #FAIM_create_async_inference_handle) and releases the associated resource.
        /// </summary>
        /// <param name="asyncRequestHandle"> async inference request handle to be destroyed.</param>
        /// <returns>
        ///    <c>FAIM_EC_SUCCESS</c> if all resources are successfully released. Otherwise one of the constants in #FAIM_EC.
        /// </returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_destroy_async_inference_handle(ref IntPtr asyncRequestHandle);

        /// <summary>
        /// waits for the asynchronous inference request that has been requested to complete and obtains its outputs.
        /// </summary>
        /// <param name="handle"> handle to the FAIM session.</param>
        /// <param name="asyncRequestHandle"> handle to check for the completion of asynchronous inference </param>
        /// <param name="outputBuffer"> output buffer of the inference.</param>
        /// <param name="timeout"> Timeout value in ms; Use 0 for indefinite.</param>
        /// <returns>
        ///   <c>FAIM_EC_SUCCESS</c> if the result was obtained successfully. Otherwise one of the constants in #FAIM_EC.
        /// </returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_wait_for_result(FaimSafeHandle handle, FaimAsyncRequestHandle asyncRequestHandle, out FAIM_OutputBuffer outputBuffer, int timeout);

        /// <summary>
        /// Releases the output buffer memory (Data) that is allocated by the FAIM library.
        /// NOTE:
        /// Release the output buffer memory using this FAIM call rather than calling free.
        /// This call only frees the output data of the inference
        /// and the other resources (inference handle etc..) are released upon a
        /// call to the destroy handle methods.
        /// </summary>
        /// <param name="outputBuffer"> output buffer of the inference request (#FaimOutputBuffer) </param>
        /// <returns>
        ///   <c>FAIM_EC_SUCCESS</c> if all resources are successfully released. Otherwise one of the constants in #FAIM_EC.
        /// </returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_release_output_buffer(ref FAIM_OutputBuffer outputBuffer);

        /// <summary>
        /// Sets the log level and determines, if the logs shall
        /// show up in the standard console and in a log file.
        /// </summary>
        /// <param name="logLevel"> log level of the expected logging, one of #LogLevel </param>
        /// <param name="bWriteToConsole"> Determines, if the logs shall show up in the standard console, too </param>
        /// <param name="bWriteToFile"> Determines, if the logs shall be written to a log file, too </param>
        /// <returns>
        ///   <c>FAIM_EC_SUCCESS</c> or another value from #ReturnCode.
        /// </returns>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ReturnCode FAIM_initialise_logging(LogLevel logLevel, bool bWriteToConsole, bool bWriteToFile);

    }

    #endregion

}
