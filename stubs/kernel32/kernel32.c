/*
 * Stand-in for Windows' kernel32 on this machine (not the real one): the six calls of
 * NativeWrapper's Win32Api.cs, with the same signatures, doing the work with POSIX calls.
 * A name that starts with \\.\ is a Win32 device name, mapped to $WIN32_DEVICE_DIR/<rest>
 * (/dev when unset). DeviceIoControl is a loopback device. Overlapped requests complete at once.
 * Every call sets the last error (errno) to a Win32 code.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* Win32 OVERLAPPED */
typedef struct
{
  uintptr_t Internal;
  uintptr_t InternalHigh;
  uint32_t Offset;
  uint32_t OffsetHigh;
  intptr_t hEvent;
} OVERLAPPED;

/* Sets a .NET event given its handle; handed in by the managed half */
typedef void (*SetEventCallback)(intptr_t event);

static SetEventCallback s_SetEvent;

void Kernel32StubSetEventCallback(SetEventCallback setEvent)
{
  s_SetEvent = setEvent;
}

/* Win32 error code of an errno value */
static int Win32Error(int error)
{
  switch (error)
  {
    case 0:
      return 0;
    case ENOENT:
    case ENOTDIR:
      return 2; /* ERROR_FILE_NOT_FOUND */
    case EACCES:
    case EPERM:
    case EROFS:
      return 5; /* ERROR_ACCESS_DENIED */
    case EBADF:
      return 6; /* ERROR_INVALID_HANDLE */
    default:
      return 31; /* ERROR_GEN_FAILURE */
  }
}

/* Ends a transfer of count bytes (-1 on failure, errno set): stores the results, sets the last error */
static int Complete(intptr_t count, uint32_t *transferred, OVERLAPPED *overlapped)
{
  int error = count < 0 ? Win32Error(errno) : 0;
  if (count < 0)
  {
    count = 0;
  }
  if (transferred != NULL)
  {
    *transferred = (uint32_t)count;
  }
  if (overlapped != NULL)
  {
    overlapped->Internal = (uintptr_t)error;
    overlapped->InternalHigh = (uintptr_t)count;
    if (overlapped->hEvent != 0 && s_SetEvent != NULL)
    {
      s_SetEvent(overlapped->hEvent);
    }
  }
  errno = error;
  return overlapped != NULL || error == 0;
}

intptr_t CreateFile(const char *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
  uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
  char path[4096];
  const char *dir = getenv("WIN32_DEVICE_DIR");
  int reading = (desiredAccess & 0x80000000) != 0; /* GENERIC_READ */
  int writing = (desiredAccess & 0x40000000) != 0; /* GENERIC_WRITE */
  int fd;

  if (strncmp(fileName, "\\\\.\\", 4) == 0)
  {
    snprintf(path, sizeof(path), "%s/%s", dir != NULL && dir[0] != '\0' ? dir : "/dev", fileName + 4);
    fileName = path;
  }
  fd = open(fileName, reading && writing ? O_RDWR : writing ? O_WRONLY : O_RDONLY);
  errno = fd < 0 ? Win32Error(errno) : 0;
  return fd; /* -1 is INVALID_HANDLE_VALUE */
}

/* Reads or writes at the current position, or at the overlapped offset where the descriptor can seek */
static int Transfer(intptr_t file, void *buffer, uint32_t size, uint32_t *transferred, OVERLAPPED *overlapped, int writing)
{
  intptr_t count = -1;
  if (overlapped != NULL)
  {
    off_t offset = (off_t)(((uint64_t)overlapped->OffsetHigh << 32) | overlapped->Offset);
    count = writing ? pwrite((int)file, buffer, size, offset) : pread((int)file, buffer, size, offset);
  }
  if (overlapped == NULL || (count < 0 && errno == ESPIPE))
  {
    count = writing ? write((int)file, buffer, size) : read((int)file, buffer, size);
  }
  return Complete(count, transferred, overlapped);
}

int ReadFile(intptr_t file, void *buffer, uint32_t numBytesToRead, uint32_t *numBytesRead, OVERLAPPED *overlapped)
{
  return Transfer(file, buffer, numBytesToRead, numBytesRead, overlapped, 0);
}

int WriteFile(intptr_t file, void *buffer, uint32_t numBytesToWrite, uint32_t *numBytesWritten, OVERLAPPED *overlapped)
{
  return Transfer(file, buffer, numBytesToWrite, numBytesWritten, overlapped, 1);
}

/* The loopback device: copies the input buffer to the output buffer, for any control code */
int DeviceIoControl(intptr_t device, uint32_t ioControlCode, void *inBuffer, uint32_t inBufferSize,
  void *outBuffer, uint32_t outBufferSize, uint32_t *bytesReturned, OVERLAPPED *overlapped)
{
  intptr_t count = -1;
  if (fcntl((int)device, F_GETFD) >= 0)
  {
    count = inBufferSize < outBufferSize ? inBufferSize : outBufferSize;
    memmove(outBuffer, inBuffer, (size_t)count);
  }
  return Complete(count, bytesReturned, overlapped);
}

/* Nothing is ever pending: succeeds for an open descriptor */
int CancelIo(intptr_t device)
{
  int ok = fcntl((int)device, F_GETFD) >= 0;
  errno = ok ? 0 : Win32Error(errno);
  return ok;
}

int GetOverlappedResult(intptr_t file, OVERLAPPED *overlapped, uint32_t *numberOfBytesTransferred, int wait)
{
  *numberOfBytesTransferred = (uint32_t)overlapped->InternalHigh;
  errno = (int)overlapped->Internal;
  return overlapped->Internal == 0;
}
