/* Stand-in for the native hook (VHook.dll) that lives in the game's process and can't run here.
   It keeps the input-blocked flag and the head rotation that the host feeds it. */
#include <stdio.h>

static int inputBlocked;
static int hasRotation;
static float rotation[4];

void _SetInputBlocked(int blocked)
{
  inputBlocked = blocked;
  printf("VHook: input blocked %d\n", blocked);
  fflush(stdout);
}

int _GetInputBlocked(void)
{
  return inputBlocked;
}

/* Gives the head rotation x, y, z, w, or null before any is set. */
void ThreadedGetTrackingState(float **ptr)
{
  *ptr = hasRotation ? rotation : 0;
}

void SetTrackingState(float x, float y, float z, float w)
{
  rotation[0] = x;
  rotation[1] = y;
  rotation[2] = z;
  rotation[3] = w;
  hasRotation = 1;
}
