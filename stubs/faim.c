/*
 * Stand-in for the native FAIM engine (faim.dll), which can't be had here; built to libfaim.so.
 * It keeps the activation check: every key file is refused unless a test has called
 * FAIM_STUB_test_activate itself. Its network is the identity: each inference gives three
 * buffers holding the input bytes scaled to [0,1], one in each MemoryOrder. Every device runs
 * on the CPU.
 */
#include <dirent.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include "faim_stub.h"

typedef struct {
    float *fpBuffer;
    int nBufferSize;
    int nWidth;
    int nHeight;
    int nChannels;
    int bufferLayout;
    const char *cLayerName;
} FAIM_Buffer;

typedef struct {
    FAIM_Buffer *buffers;
    int nNumberOfOutputBuffers;
} FAIM_OutputBuffer;

/* An async request holds its pending result; no buffers means nothing pending. */
typedef FAIM_OutputBuffer Request;

static int testActivated = 0;
static int logLevel = 0;
static int logToConsole = 0;
static int logToFile = 0;
static const char *layerNames[] = { "hwc", "cwh", "chw" };

/* The test switch: no key file, setting or start activates the stand-in, only this call. */
void FAIM_STUB_test_activate(int activated)
{
    testActivated = activated;
}

int faim_stub_check_activation(const char *activationKeyFile)
{
    struct stat info;
    if (activationKeyFile == NULL || stat(activationKeyFile, &info) != 0 || !S_ISREG(info.st_mode))
        return FAIM_EC_FILE_DOES_NOT_EXIST;
    return testActivated ? FAIM_EC_SUCCESS : FAIM_EC_INVALID_ACTIVATION_KEY;
}

int faim_stub_load_model(Session *handle, int device, const char *pathToDNNModel)
{
    if (device < FAIM_TCD_CPU || device > FAIM_TCD_MYRIAD)
        return FAIM_EC_INVALID_ARGUMENT;
    DIR *dir = pathToDNNModel ? opendir(pathToDNNModel) : NULL;
    if (dir == NULL)
        return FAIM_EC_FILE_DOES_NOT_EXIST;
    int hasXml = 0, hasBin = 0;
    struct dirent *entry;
    while ((entry = readdir(dir)) != NULL)
    {
        size_t length = strlen(entry->d_name);
        if (length > 4 && strcmp(entry->d_name + length - 4, ".xml") == 0)
            hasXml = 1;
        if (length > 4 && strcmp(entry->d_name + length - 4, ".bin") == 0)
            hasBin = 1;
    }
    closedir(dir);
    if (!hasXml || !hasBin)
        return FAIM_EC_FILE_DOES_NOT_EXIST;
    handle->modelLoaded = 1;
    faim_stub_log(FAIM_LL_INFO, "model loaded from %s on device %d (run on the CPU)", pathToDNNModel, device);
    return FAIM_EC_SUCCESS;
}

int faim_stub_check_image(const FAIMImage *image)
{
    if (image->data == NULL || image->nWidth <= 0 || image->nHeight <= 0 || (image->nChannels != 1 && image->nChannels != 3))
        return FAIM_EC_INVALID_ARGUMENT;
    return FAIM_EC_SUCCESS;
}

void faim_stub_log(int level, const char *format, ...)
{
    static const char *levelNames[] = { "", "DEBUG", "INFO", "WARNING", "ERROR", "FATAL" };
    if (logLevel == 0 || level < logLevel)
        return;
    char line[512];
    va_list args;
    va_start(args, format);
    vsnprintf(line, sizeof line, format, args);
    va_end(args);
    if (logToConsole)
    {
        printf("[FAIM %s] %s\n", levelNames[level], line);
        fflush(stdout);
    }
    FILE *file = logToFile ? fopen("faim.log", "a") : NULL;
    if (file != NULL)
    {
        fprintf(file, "[FAIM %s] %s\n", levelNames[level], line);
        fclose(file);
    }
}

int FAIM_initialise_logging(int level, int bWriteToConsole, int bWriteToFile)
{
    if (level < FAIM_LL_DEBUG || level > FAIM_LL_FATAL)
        return FAIM_EC_INVALID_ARGUMENT;
    logLevel = level;
    logToConsole = bWriteToConsole;
    logToFile = bWriteToFile;
    return FAIM_EC_SUCCESS;
}

int FAIM_create_handle(void **handle, int plugin, const char *activationKeyFile)
{
    *handle = NULL;
    int returnCode = faim_stub_check_activation(activationKeyFile);
    if (returnCode != FAIM_EC_SUCCESS)
        return returnCode;
    if (plugin != FAIM_INTEL_PLUGIN)
        return FAIM_EC_NOT_IMPLEMENTED;
    *handle = calloc(1, sizeof(Session));
    faim_stub_log(FAIM_LL_INFO, "handle created");
    return FAIM_EC_SUCCESS;
}

int FAIM_create_async_inference_handle(Session *handle, void **asyncRequestHandle)
{
    *asyncRequestHandle = calloc(1, sizeof(Request));
    return FAIM_EC_SUCCESS;
}

int FAIM_load_model(Session *handle, int eTargetComputeDevice, const char *pathToDNNModel)
{
    return faim_stub_load_model(handle, eTargetComputeDevice, pathToDNNModel);
}

static int infer(Session *handle, const FAIMImage *image, FAIM_OutputBuffer *output)
{
    memset(output, 0, sizeof *output);
    if (!handle->modelLoaded)
        return FAIM_EC_ERROR;
    int returnCode = faim_stub_check_image(image);
    if (returnCode != FAIM_EC_SUCCESS)
        return returnCode;

    int w = image->nWidth, h = image->nHeight, c = image->nChannels;
    output->nNumberOfOutputBuffers = 3;
    output->buffers = calloc(3, sizeof(FAIM_Buffer));
    for (int layout = FAIM_HWC; layout <= FAIM_CHW; layout++)
    {
        FAIM_Buffer *buffer = &output->buffers[layout];
        buffer->fpBuffer = malloc(sizeof(float) * w * h * c);
        buffer->nBufferSize = w * h * c;
        buffer->nWidth = w;
        buffer->nHeight = h;
        buffer->nChannels = c;
        buffer->bufferLayout = layout;
        buffer->cLayerName = layerNames[layout];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                for (int k = 0; k < c; k++)
                {
                    int index = layout == FAIM_HWC ? (y * w + x) * c + k
                              : layout == FAIM_CWH ? (k * w + x) * h + y
                              : (k * h + y) * w + x;
                    buffer->fpBuffer[index] = image->data[(y * w + x) * c + k] / 255.0f;
                }
    }
    faim_stub_log(FAIM_LL_DEBUG, "inference done: 3 output buffers of %dx%dx%d (HxWxC)", h, w, c);
    return FAIM_EC_SUCCESS;
}

int FAIM_infer_and_get_result_sync(Session *handle, FAIMImage inputImage, FAIM_OutputBuffer *outputDataBuffer)
{
    return infer(handle, &inputImage, outputDataBuffer);
}

int FAIM_release_output_buffer(FAIM_OutputBuffer *outputBuffer)
{
    for (int i = 0; i < outputBuffer->nNumberOfOutputBuffers; i++)
        free(outputBuffer->buffers[i].fpBuffer);
    free(outputBuffer->buffers);
    memset(outputBuffer, 0, sizeof *outputBuffer);
    return FAIM_EC_SUCCESS;
}

/* The result is computed at once; a second request before a wait replaces the first. */
int FAIM_request_inference(Session *handle, Request *asyncRequestHandle, FAIMImage inputImage)
{
    FAIM_OutputBuffer result;
    int returnCode = infer(handle, &inputImage, &result);
    if (returnCode != FAIM_EC_SUCCESS)
        return returnCode;
    FAIM_release_output_buffer(asyncRequestHandle);
    *asyncRequestHandle = result;
    return FAIM_EC_SUCCESS;
}

/* The result is ready when requested, so the timeout only matters with no pending request. */
int FAIM_wait_for_result(Session *handle, Request *asyncRequestHandle, FAIM_OutputBuffer *outputBuffer, int timeout)
{
    memset(outputBuffer, 0, sizeof *outputBuffer);
    if (asyncRequestHandle->buffers == NULL)
        return FAIM_EC_TIMEOUT;
    *outputBuffer = *asyncRequestHandle;
    memset(asyncRequestHandle, 0, sizeof *asyncRequestHandle);
    return FAIM_EC_SUCCESS;
}

int FAIM_destroy_async_inference_handle(Request **asyncRequestHandle)
{
    FAIM_release_output_buffer(*asyncRequestHandle);
    free(*asyncRequestHandle);
    *asyncRequestHandle = NULL;
    return FAIM_EC_SUCCESS;
}

int FAIM_destroy_handle(Session **handle)
{
    free(*handle);
    *handle = NULL;
    return FAIM_EC_SUCCESS;
}
