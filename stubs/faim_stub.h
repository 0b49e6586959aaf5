/*
 * Stand-in for the native FAIM engine, which can't be had here: the struct layouts and codes
 * that the C# wrappers marshal, and what stubs/faim.c (libfaim.so) shares with
 * stubs/faim_skeleton_tracking.c: the activation check, the model folder check, reading a
 * FAIMImage and the log. It runs no real network.
 */
#ifndef FAIM_STUB_H
#define FAIM_STUB_H

/* ReturnCode */
enum { FAIM_EC_SUCCESS, FAIM_EC_ERROR, FAIM_EC_FILE_DOES_NOT_EXIST, FAIM_EC_INVALID_ARGUMENT,
       FAIM_EC_INVALID_ACTIVATION_KEY, FAIM_EC_TIMEOUT, FAIM_EC_ACTIVATION_FAILED, FAIM_EC_NOT_IMPLEMENTED };
/* Plugin */
enum { FAIM_INTEL_PLUGIN, FAIM_UNIMPLEMENTED_PLUGIN };
/* LogLevel */
enum { FAIM_LL_DEBUG = 1, FAIM_LL_INFO, FAIM_LL_WARNING, FAIM_LL_ERROR, FAIM_LL_FATAL };
/* MemoryOrder */
enum { FAIM_HWC, FAIM_CWH, FAIM_CHW };
/* Target_Compute_Device */
enum { FAIM_TCD_CPU, FAIM_TCD_GPU, FAIM_TCD_MYRIAD };

typedef struct {
    unsigned char *data;
    int dataType;
    int nWidth;
    int nHeight;
    int nChannels;
    int nStride;
    int imageLayout;
} FAIMImage;

/* An engine session of either stand-in. */
typedef struct {
    int modelLoaded;
} Session;

/* Checks a key file; a key file is accepted only after a test has called FAIM_STUB_test_activate. */
int faim_stub_check_activation(const char *activationKeyFile);
/* Loads a model into a session: the device must be listed, the folder must hold a *.xml and a *.bin file. */
int faim_stub_load_model(Session *handle, int device, const char *pathToDNNModel);
/* Checks that an image has data, a size and 1 or 3 channels of packed HWC bytes. */
int faim_stub_check_image(const FAIMImage *image);
/* Writes a log line when logging was initialised at or below this level. */
void faim_stub_log(int level, const char *format, ...);

#endif
