/*
 * Stand-in for the native skeleton tracking engine (faim_skeleton_tracking.dll), which can't be
 * had here; built to libfaim_skeleton_tracking.so and linked against the FAIM stand-in
 * (libfaim.so), whose activation check, model folder check, image check and log it shares.
 * Its network: every 4-connected region of bright pixels (mean of its channels 128 or more) is
 * one person, in the order a row-by-row scan first meets them, with three joints in image
 * pixels: the middle of the region's top row, its centroid and the middle of its bottom row.
 */
#include <stdlib.h>
#include <string.h>
#include "faim_stub.h"

#define NUM_JOINTS 3
#define CENTROID_JOINT 1

typedef struct {
    int id;
    int numKeyPoints;
    float *keypoints_coord_x;
    float *keypoints_coord_y;
    float *confidences;
} FAIM_SKEL_KeypointsBuffer;

typedef struct {
    FAIM_SKEL_KeypointsBuffer *skeletons;
    int numSkeletons;
} FAIM_SKEL_Buffer;

typedef struct {
    int pending;
    FAIM_SKEL_Buffer result;
} Request;

int FAIM_SKEL_create_handle(void **skeletonTrackingHandle, const char *activationKey)
{
    *skeletonTrackingHandle = NULL;
    int returnCode = faim_stub_check_activation(activationKey);
    if (returnCode != FAIM_EC_SUCCESS)
        return returnCode;
    *skeletonTrackingHandle = calloc(1, sizeof(Session));
    faim_stub_log(FAIM_LL_INFO, "skeleton tracking handle created");
    return FAIM_EC_SUCCESS;
}

int FAIM_SKEL_load_model(Session *handle, int targetDevice, const char *pathToDNNModel)
{
    return faim_stub_load_model(handle, targetDevice, pathToDNNModel);
}

int FAIM_SKEL_create_async_request_handle(Session *handle, void **asyncRequestHandle)
{
    *asyncRequestHandle = calloc(1, sizeof(Request));
    return FAIM_EC_SUCCESS;
}

/* Adds one person for the region that holds pixel `seed`, marking its pixels in `label`. */
static void add_person(FAIM_SKEL_Buffer *output, const FAIMImage *image, const float *brightness, int *label, int *stack, int seed)
{
    int w = image->nWidth;
    int top = seed / w, bottom = top;
    int topMinX = seed % w, topMaxX = topMinX, bottomMinX = topMinX, bottomMaxX = topMinX;
    double count = 0, sumX = 0, sumY = 0, sumBrightness = 0;
    int size = 0;
    stack[size++] = seed;
    label[seed] = 1;
    while (size > 0)
    {
        int pixel = stack[--size], x = pixel % w, y = pixel / w;
        count++;
        sumX += x;
        sumY += y;
        sumBrightness += brightness[pixel];
        if (y == top)
        {
            topMinX = x < topMinX ? x : topMinX;
            topMaxX = x > topMaxX ? x : topMaxX;
        }
        if (y > bottom)
        {
            bottom = y;
            bottomMinX = bottomMaxX = x;
        }
        else if (y == bottom)
        {
            bottomMinX = x < bottomMinX ? x : bottomMinX;
            bottomMaxX = x > bottomMaxX ? x : bottomMaxX;
        }
        int neighbours[4] = { x > 0 ? pixel - 1 : -1, x < w - 1 ? pixel + 1 : -1,
                              y > 0 ? pixel - w : -1, y < image->nHeight - 1 ? pixel + w : -1 };
        for (int i = 0; i < 4; i++)
            if (neighbours[i] >= 0 && label[neighbours[i]] == 0)
            {
                label[neighbours[i]] = 1;
                stack[size++] = neighbours[i];
            }
    }

    int index = output->numSkeletons++;
    output->skeletons = realloc(output->skeletons, sizeof(FAIM_SKEL_KeypointsBuffer) * output->numSkeletons);
    FAIM_SKEL_KeypointsBuffer *skeleton = &output->skeletons[index];
    float *joints = malloc(sizeof(float) * 3 * NUM_JOINTS);
    skeleton->id = index;
    skeleton->numKeyPoints = NUM_JOINTS;
    skeleton->keypoints_coord_x = joints;
    skeleton->keypoints_coord_y = joints + NUM_JOINTS;
    skeleton->confidences = joints + 2 * NUM_JOINTS;
    float xs[NUM_JOINTS] = { (topMinX + topMaxX) / 2.0f, (float)(sumX / count), (bottomMinX + bottomMaxX) / 2.0f };
    float ys[NUM_JOINTS] = { (float)top, (float)(sumY / count), (float)bottom };
    for (int joint = 0; joint < NUM_JOINTS; joint++)
    {
        skeleton->keypoints_coord_x[joint] = xs[joint];
        skeleton->keypoints_coord_y[joint] = ys[joint];
        skeleton->confidences[joint] = (float)(sumBrightness / count / 255.0);
    }
}

static int detect(Session *handle, const FAIMImage *image, int nNetworkHeight, FAIM_SKEL_Buffer *output)
{
    memset(output, 0, sizeof *output);
    if (!handle->modelLoaded)
        return FAIM_EC_ERROR;
    if (nNetworkHeight <= 0)
        return FAIM_EC_INVALID_ARGUMENT;
    int returnCode = faim_stub_check_image(image);
    if (returnCode != FAIM_EC_SUCCESS)
        return returnCode;

    int pixels = image->nWidth * image->nHeight, channels = image->nChannels;
    float *brightness = malloc(sizeof(float) * pixels);
    int *label = malloc(sizeof(int) * pixels);
    int *stack = malloc(sizeof(int) * pixels);
    for (int pixel = 0; pixel < pixels; pixel++)
    {
        float sum = 0;
        for (int k = 0; k < channels; k++)
            sum += image->data[pixel * channels + k];
        brightness[pixel] = sum / channels;
        /* -1 is dark, 0 bright and not yet in a region, 1 in a region. */
        label[pixel] = brightness[pixel] >= 128 ? 0 : -1;
    }
    for (int pixel = 0; pixel < pixels; pixel++)
        if (label[pixel] == 0)
            add_person(output, image, brightness, label, stack, pixel);
    free(brightness);
    free(label);
    free(stack);
    faim_stub_log(FAIM_LL_DEBUG, "skeleton inference done: %d persons", output->numSkeletons);
    return FAIM_EC_SUCCESS;
}

int FAIM_SKEL_inference_from_input(Session *handle, FAIMImage inputImage, int nNetworkHeight, FAIM_SKEL_Buffer *skeletonsBuffer)
{
    return detect(handle, &inputImage, nNetworkHeight, skeletonsBuffer);
}

int FAIM_SKEL_release_buffer(FAIM_SKEL_Buffer *outputBuffer)
{
    for (int i = 0; i < outputBuffer->numSkeletons; i++)
        free(outputBuffer->skeletons[i].keypoints_coord_x);
    free(outputBuffer->skeletons);
    memset(outputBuffer, 0, sizeof *outputBuffer);
    return FAIM_EC_SUCCESS;
}

/* The result is computed at once; a second start before a wait replaces the first. */
int FAIM_SKEL_start_inference_async(Session *handle, Request *asyncRequestHandle, FAIMImage inputImage, int nNetworkHeight)
{
    FAIM_SKEL_Buffer result;
    int returnCode = detect(handle, &inputImage, nNetworkHeight, &result);
    if (returnCode != FAIM_EC_SUCCESS)
        return returnCode;
    FAIM_SKEL_release_buffer(&asyncRequestHandle->result);
    asyncRequestHandle->result = result;
    asyncRequestHandle->pending = 1;
    return FAIM_EC_SUCCESS;
}

int FAIM_SKEL_wait_for_results(Session *handle, Request *asyncRequestHandle, FAIM_SKEL_Buffer *skeletonsBuffer, int nTimeOutMs)
{
    memset(skeletonsBuffer, 0, sizeof *skeletonsBuffer);
    if (!asyncRequestHandle->pending)
        return FAIM_EC_TIMEOUT;
    *skeletonsBuffer = asyncRequestHandle->result;
    memset(&asyncRequestHandle->result, 0, sizeof asyncRequestHandle->result);
    asyncRequestHandle->pending = 0;
    return FAIM_EC_SUCCESS;
}

/* Each skeleton of `current`, in order, takes the id of the nearest skeleton of `last` (by their
 * centroid joints) that no earlier one took; those left over get ids above the largest of `last`. */
int FAIM_SKEL_update_id(Session *handle, FAIM_SKEL_Buffer lastSkeletonsBuffer, FAIM_SKEL_Buffer currentSkeletonsBuffer)
{
    int numLast = lastSkeletonsBuffer.numSkeletons;
    if (numLast == 0)
        return FAIM_EC_SUCCESS;
    char *taken = calloc(numLast, 1);
    int nextId = 0;
    for (int j = 0; j < numLast; j++)
        nextId = lastSkeletonsBuffer.skeletons[j].id >= nextId ? lastSkeletonsBuffer.skeletons[j].id + 1 : nextId;
    for (int i = 0; i < currentSkeletonsBuffer.numSkeletons; i++)
    {
        FAIM_SKEL_KeypointsBuffer *current = &currentSkeletonsBuffer.skeletons[i];
        int nearest = -1;
        float nearestDistance = 0;
        for (int j = 0; j < numLast; j++)
        {
            FAIM_SKEL_KeypointsBuffer *last = &lastSkeletonsBuffer.skeletons[j];
            float dx = last->keypoints_coord_x[CENTROID_JOINT] - current->keypoints_coord_x[CENTROID_JOINT];
            float dy = last->keypoints_coord_y[CENTROID_JOINT] - current->keypoints_coord_y[CENTROID_JOINT];
            if (!taken[j] && (nearest < 0 || dx * dx + dy * dy < nearestDistance))
            {
                nearest = j;
                nearestDistance = dx * dx + dy * dy;
            }
        }
        if (nearest >= 0)
        {
            taken[nearest] = 1;
            current->id = lastSkeletonsBuffer.skeletons[nearest].id;
        }
        else
            current->id = nextId++;
    }
    free(taken);
    return FAIM_EC_SUCCESS;
}

int FAIM_SKEL_destroy_async_request_handle(Request **asyncRequestHandle)
{
    FAIM_SKEL_release_buffer(&(*asyncRequestHandle)->result);
    free(*asyncRequestHandle);
    *asyncRequestHandle = NULL;
    return FAIM_EC_SUCCESS;
}

int FAIM_SKEL_destroy_handle(Session **skeletonTrackingHandle)
{
    free(*skeletonTrackingHandle);
    *skeletonTrackingHandle = NULL;
    return FAIM_EC_SUCCESS;
}
