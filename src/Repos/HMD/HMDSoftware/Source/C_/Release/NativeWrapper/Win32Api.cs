using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security;

/// <summary>
/// Wrappers for the native win32 API routines
/// </summary>
namespace NativeWrapper
{
  /// <summary>
  /// Class containing kernel32.dll interop stubs
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  internal static class Win32Api
  {
    /// <summary>
    /// Creates or opens a file or I/O device
    /// </summary>
    /// <param name="fileName">File name</param>
    /// <param name="desiredAccess">Desired access</param>
    /// <param name="shareMode">Share mode</param>
    /// <param name="securityAttributes">Security attribute</param>
    /// <param name="creationDisposition">Create/Open file</param>
    /// <param name="flagsAndAttributes">Flags and attribute</param>
    /// <param name="templateFile">Template file</param>
    /// <returns>Handle of the file or I/O device</returns>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    /// <summary>
    /// Performs the specified operation on the I/O device
    /// </summary>
    /// <param name="device">device handle</param>
    /// <param name="ioControlCode">ioctl code</param>
    /// <param name="inBuffer">input data buffer</param>
    /// <param name="inBufferSize">size of the in data buffer</param>
    /// <param name="outBuffer">out data buffer</param>
    /// <param name="outBufferSize">size of the out data buffer</param>
    /// <param name="bytesReturned">bytes transferred</param>
    /// <param name="overlapped">overlapped std</param>
    /// <returns>True for success, false otherwise</returns>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool DeviceIoControl(
       IntPtr device,
       uint ioControlCode,
       IntPtr inBuffer,
       uint inBufferSize,
       IntPtr outBuffer,
       uint outBufferSize,
       out uint bytesReturned,
       IntPtr overlapped);

    /// <summary>
    /// Device read routine
    /// </summary>
    /// <param name="file">Device handle</param>
    /// <param name="buffer">Buffer containing user data</param>
    /// <param name="numBytesToRead">Number of bytes to read</param>
    /// <param name="numBytesRead">Actual number of bytes read</param>
    /// <param name="overlapped">Overlapped structure</param>
    /// <returns>True for success, false otherwise</returns>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern bool ReadFile(
        IntPtr file,
        IntPtr buffer,
        uint numBytesToRead,
        out uint numBytesRead,
        IntPtr overlapped);

    /// <summary>
    /// Device write routine
    /// </summary>
    /// <param name="file">Device handle</param>
    /// <param name="buffer">Buffer containing user data</param>
    /// <param name="numBytesToWrite">Number of bytes to write</param>
    /// <param name="numBytesWritten">Number of bytes written</param>
    /// <param name="overlapped">Overlapped structure</param>
    /// <returns>True for success, false otherwise</returns>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool WriteFile(
        IntPtr file,
        IntPtr buffer,
        uint numBytesToWrite,
        out uint numBytesWritten,
        IntPtr overlapped);

    /// <summary>
    /// Cancels all pending input and output (I/O) operations that are issued by the calling thread for the specified file
    /// </summary>
    /// <param name="device">Handle to the object</param>
    /// <returns>True for success, false otherwise</returns>
    [DllImport("kernel32", SetLastError = true)]
    internal static extern bool CancelIo(IntPtr device);

    /// <summary>
    /// Retrieves the results of an overlapped operation on the specified file handle
    /// </summary>
    /// <param name="file">Handle to the file</param>
    /// <param name="lpOverlapped">Pointer to a variable that was specified when the overlapped operation was started </param>
    /// <param name="lpNumberOfBytesTransferred">Number of bytes that were actually transferred</param>
    /// <param name="bWait">Specifies whether to wait for the operation to complete or not</param>
    /// <returns>True for success, false otherwise</returns>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetOverlappedResult(IntPtr file,
          IntPtr lpOverlapped,
          out uint lpNumberOfBytesTransferred,
          bool bWait);
  }
}
