using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;

/**
 * @file IOSession.cs
 */

namespace NativeWrapper
{
  /// <summary>
  /// Class representing an I/O session
  /// This class provides methods to open/close a file or I/O device and read/write from/to it
  /// </summary>
  public class IOSession : IDisposable
  {
    /// <summary>
    /// Handle to a device identified by DOS device name (like COM1, LPT1, etc) or DMA driver name
    /// </summary>
    SafeFileHandle m_DeviceHandle = null;

    /// <summary>
    /// Flag indicating whether asynchronous I/O is supported or not
    /// </summary>
    bool m_Asynchronous;

    /// <summary>
    /// Set once by Dispose; after that every I/O method throws ObjectDisposedException.
    /// </summary>
    bool m_Disposed;

    /// <summary>
    /// Constructor - initializes an I/O session object
    /// </summary>
    /// <param name="name">Name of the file/I/O device</param>
    /// @remarks The file/device specified will be opened/created 
    /// Go here to learn more about overlaped io for win32 events: https://msdn.microsoft.com/en-us/library/windows/desktop/ms686358(v=vs.85).aspx 
    public IOSession(string name, FileAccess access, FileShare share, bool asynchronous)
    {
      // Fixes which methods the session allows. Control, Read and Write need false. The Begin
      // methods, EndIO and GetResult need true.
      m_Asynchronous = asynchronous;

      // Example: FileAccess.ReadWrite maps to 0x80000000 | 0x40000000 = 0xC0000000, which is
      // GENERIC_READ | GENERIC_WRITE.
      uint dwDesiredAccess = ConvertToWin32ApiConstant(access);
      uint dwShareMode = ConvertToWin32ApiConstant(share);
      // With OPEN_EXISTING, CreateFile fails on a missing file or device instead of creating it,
      // so the name must already exist.
      uint dwCreationDisposition = 3; // OPEN_EXISTING

      // DMA driver for Windows 64-bit does not recognize handles opened with the 
      // FILE_FLAGS_OVERLAPPED flag (generating write failures)
      // Also, the DMA Base driver does not support overlapped IO requests
      uint dwFlagsAndAttributes = (uint)(m_Asynchronous ? 0x40000000 : 0x80); // FILE_FLAG_OVERLAPPED : FILE_ATTRIBUTE_NORMAL
      try
      {
        // Open/create the file/device.  
        m_DeviceHandle = Win32Api.CreateFile(name,
          dwDesiredAccess,
          dwShareMode,
          IntPtr.Zero,
          dwCreationDisposition,
          dwFlagsAndAttributes,
          IntPtr.Zero);

        // CreateFile reports failure with an invalid handle, not null. The error code is read at
        // once because any later P/Invoke on this thread can replace it.
        if (m_DeviceHandle.IsInvalid)
        {
          throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), @"IOSession.IOSession() - Failed to open/create the file or I/O device");
        }

        // Set the I/O port into the thread pool if I/O is asynchronous
        if (m_Asynchronous)
        {
          // BindHandle attaches the handle to the thread pool's completion port, so the callback
          // packed into each task runs on a pool thread. This needs a handle opened with
          // FILE_FLAG_OVERLAPPED, and a handle can be bound only once.
          ThreadPool.BindHandle(m_DeviceHandle);
        }
      }
      catch (Exception ex)
      {
        // Every failure above, the Win32Exception included, leaves as a plain Exception that
        // carries only the message text. Callers cannot catch Win32Exception or read
        // NativeErrorCode from it.
        throw new Exception(@"IOSession.IOSession() - Unexpected failure occurred: " + ex.Message);
      }

    }
    /// <summary>
    /// Constructor - initializes an I/O session object
    /// </summary>
    /// <param name="inHandle">Handle of the file/I/O device</param>
    /// @remarks The handle is used as it is; binding to the thread pool cannot be done on preexisting handles
    /// Go here to learn more about overlaped io for win32 events: https://msdn.microsoft.com/en-us/library/windows/desktop/ms686358(v=vs.85).aspx 
    public IOSession(SafeFileHandle inHandle, bool asynchronous)
    {
      m_Asynchronous = asynchronous;

      try
      {
        // The session takes ownership of the handle, and Dispose closes it. The handle is not
        // bound here, so for asynchronous use the caller must open it overlapped and bind it.
        m_DeviceHandle = inHandle;
      }
      catch (Exception ex)
      {
        throw new Exception(@"IOSession.IOSession() - Unexpected failure occurred: " + ex.Message);
      }

    }

    /// <summary>
    /// Constructor - initializes an I/O session object
    /// </summary>
    /// <param name="DeviceName">Name of DMA device</param>
    /// <param name="Suffix">Suffix of device file</param>
    /// @remarks The file/device specified will be opened/created 
    public IOSession(string DeviceName, string Suffix)
      : this(HwMgr.HardwareManager.Instance.GetPciDevice(DeviceName, Suffix).DeviceId, true)
    {
    }

    /// <summary>
    /// Dispose this object
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Called by IDispose interface. It is also called by the finalizer
    /// </summary>
    /// <param name="disposing">
    /// If true, Dispose() was called otherwise, the finalizer was called
    /// </param>
    protected virtual void Dispose(bool disposing)
    {
      // Do not unbind IO Port as it affects all SafeFileHandles. Potential issues 

      if (!m_Disposed)
      {
        if (disposing)
        {
          // Close the file/device handle
          if (m_DeviceHandle != null)
          {
            // This also closes a handle that the caller passed in.
            m_DeviceHandle.Close();
          }
        }
        // Set even when disposing is false, so a second call does nothing.
        m_Disposed = true;
      }

      // no unmanaged resources to clean-up
    }

    /// <summary>
    /// I/O control function
    /// </summary>
    /// <param name="controlCode">I/O control code</param>
    /// <param name="inBuffer">Input data buffer</param>
    /// <param name="outBuffer">Output data buffer</param>
    /// <returns>The I/O Result</returns>
    public IOResult Control(uint controlCode, HwMgr.SafePinnedObject inBuffer, HwMgr.SafePinnedObject outBuffer)
    {
      CheckNotDisposed();

      // Control, Read and Write make blocking calls with no OVERLAPPED, so they throw when the
      // session is asynchronous.
      CheckNotSynchronous();

      ControlIOTask task = null;
      IOResult result = null;

      try
      {
        // Create an I/O task representing this I/O operation
        task = new ControlIOTask(inBuffer, outBuffer, false);

        // Results
        uint returnSize = 0;

        // Dangerous routines directly accessing the OS...
        bool addRefSucceeded = false;
        // Each add-ref stops another thread from releasing the SafeHandle while its raw value is
        // in native use. DangerousRelease in finally balances each one.
        m_DeviceHandle.DangerousAddRef(ref addRefSucceeded);
        addRefSucceeded = false;
        inBuffer.DangerousAddRef(ref addRefSucceeded);
        addRefSucceeded = false;
        outBuffer.DangerousAddRef(ref addRefSucceeded);

        // With a null OVERLAPPED this blocks until the driver completes the request. The last
        // error has to be read next, before any other interop call on this thread replaces it.
        Win32Api.DeviceIoControl(
          m_DeviceHandle.DangerousGetHandle(),
          controlCode,
          inBuffer.DangerousGetHandle(),
          inBuffer.Size,
          outBuffer.DangerousGetHandle(),
          outBuffer.Size,
          out returnSize,
          IntPtr.Zero);

        // Store results from P/Inovke (stored in Last Error "errno" in .Net Core) - See https://msdn.microsoft.com/en-us/library/system.runtime.interopservices.marshal.getlastwin32error(v=vs.110).aspx
        task.ErrorCode = (uint)this.GetLastError();
        task.NumBytesTransferred = returnSize;
        task.IsCompleted = true;
        task.IOPending = false;


        // The caller gets a task that finally has already disposed. Only the result fields set
        // above are meaningful.
        result = task;
      }
      catch (Exception ex)
      {
        // GetLastWin32Error here reports the last P/Invoke on this thread, which may have run
        // before the exception.
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), @"IOSession.Control() - Unexpected failure occurred: " + ex.Message);
      }
      finally
      {
        // Dispose the I/O task
        if (task != null)
        {
          // Disposing the task also disposes inBuffer and outBuffer, so this call consumes the
          // caller's pinned buffers.
          task.Dispose();
        }

        m_DeviceHandle.DangerousRelease();
        inBuffer.DangerousRelease();
        outBuffer.DangerousRelease();

      }

      return result;
    }

    /// <summary>
    /// Read from the file/I/O device
    /// </summary>
    /// <param name="buffer">Data buffer</param>
    /// <param name="numBytesToRead">Number of bytes to read</param>
    /// <returns>The I/O Result</returns>
    public IOResult Read(HwMgr.SafePinnedObject buffer, uint numBytesToRead)
    {
      CheckNotDisposed();

      CheckNotSynchronous();


      ReadIOTask task = null;
      IOResult result = null;

      try
      {
        // Create an I/O task representing this I/O operation
        task = new ReadIOTask(buffer, true);

        // Results
        uint returnSize = 0;

        // Dangerous routines directly accessing the OS...
        bool addRefSucceeded = false;
        m_DeviceHandle.DangerousAddRef(ref addRefSucceeded);
        addRefSucceeded = false;
        buffer.DangerousAddRef(ref addRefSucceeded);

        // numBytesToRead is passed on unchecked and must not exceed the pinned buffer's size.
        Win32Api.ReadFile(
          m_DeviceHandle.DangerousGetHandle(),
          buffer.DangerousGetHandle(),
          numBytesToRead,
          out returnSize,
          IntPtr.Zero);

        // Store results from P/Inovke (stored in Last Error "errno" in .Net Core) - See https://msdn.microsoft.com/en-us/library/system.runtime.interopservices.marshal.getlastwin32error(v=vs.110).aspx
        task.ErrorCode = (uint)this.GetLastError();
        task.NumBytesTransferred = returnSize; 
        task.IsCompleted = true;
        task.IOPending = false;


        result = task;
      }
      catch (Exception ex)
      {
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), @"IOSession.Read() - Unexpected failure occurred: " + ex.Message);
      }
      finally
      {
        // Dispose the I/O task
        if (task != null)
        {
          // As in Control, this disposes the caller's buffer.
          task.Dispose();
        }

        m_DeviceHandle.DangerousRelease();
        buffer.DangerousRelease();
      }

      return result;
    }

    /// <summary>
    /// Write to the file/I/O device
    /// </summary>
    /// <param name="buffer">Data buffer</param>
    ///  <param name="numBytesToWrite">Number of bytes to write</param>
    /// <returns>The I/O Result</returns>
    public IOResult Write(HwMgr.SafePinnedObject buffer, uint numBytesToWrite)
    {
      CheckNotDisposed();

      CheckNotSynchronous();

      WriteIOTask task = null;
      IOResult result = null;

      try
      {
        // Create an I/O task representing this I/O operation
        task = new WriteIOTask(buffer, true);

        // Results
        uint returnSize = 0;

        // Dangerous routines directly accessing the OS...
        bool addRefSucceeded = false;
        m_DeviceHandle.DangerousAddRef(ref addRefSucceeded);
        addRefSucceeded = false;
        buffer.DangerousAddRef(ref addRefSucceeded);

        // numBytesToWrite is passed on unchecked and must not exceed the pinned buffer's size.
        Win32Api.WriteFile(
          m_DeviceHandle.DangerousGetHandle(),
          buffer.DangerousGetHandle(),
          numBytesToWrite,
          out returnSize,
          IntPtr.Zero);
        
        // Store results from P/Inovke (stored in Last Error "errno" in .Net Core) - See https://msdn.microsoft.com/en-us/library/system.runtime.interopservices.marshal.getlastwin32error(v=vs.110).aspx
        task.ErrorCode = (uint)this.GetLastError();
        task.NumBytesTransferred = returnSize; 
        task.IsCompleted = true;
        task.IOPending = false;


        result = task;
      }
      catch (Exception ex)
      {
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), @"IOSession.Write() - Unexpected failure occurred: " + ex.Message);
      }
      finally
      {
        // Dispose the I/O task
        if (task != null)
        {
          task.Dispose();
        }

        m_DeviceHandle.DangerousRelease();
        buffer.DangerousRelease();
      }
      return result;
    }

    /// <summary>
    /// Begin an asynchronous I/O control operation 
    /// </summary>
    /// <param name="controlCode">I/O control code</param>
    /// <param name="inBuffer">Input data buffer</param>
    /// <param name="outBuffer">Output data buffer</param>
    /// <param name="overlap">Overlap structure to use</param>
    /// <returns>The I/O Result</returns>
    public unsafe IOResult BeginControl(uint controlCode, HwMgr.SafePinnedObject inBuffer, HwMgr.SafePinnedObject outBuffer, HwMgr.OverlapInfoBase overlap = null)
    {
      CheckNotDisposed();

      CheckNotAsynchronous();

      ControlIOTask task = null;
      IOResult result = null;

      try
      {
        // Create an I/O task representing this I/O operation
        if (overlap == null)
        {
          // Without an OverlapInfoBase, the task creates its own event and packed OVERLAPPED, and
          // TaskCompletionCallback completes it.
          task = new ControlIOTask(inBuffer, outBuffer, true);
        }
        else
        {
          // With an OverlapInfoBase, the task uses its event and native OVERLAPPED, and frees that
          // OVERLAPPED when the task is disposed.
          task = new ControlIOTask(inBuffer, outBuffer, overlap);
        }

        // Results
        uint returnSize = 0;
        bool deviceIOControlResult = false;

        // Dangerous routines directly accessing the OS...
        bool addRefSucceeded = false;
        m_DeviceHandle.DangerousAddRef(ref addRefSucceeded);
        addRefSucceeded = false;
        inBuffer.DangerousAddRef(ref addRefSucceeded);
        addRefSucceeded = false;
        outBuffer.DangerousAddRef(ref addRefSucceeded);

        // task.OverlappedPtr must stay valid and unmoved until the driver completes the request.
        // Only the task's Dispose frees the packed OVERLAPPED.
        deviceIOControlResult = Win32Api.DeviceIoControl(
          m_DeviceHandle.DangerousGetHandle(),
          controlCode,
          inBuffer.DangerousGetHandle(),
          inBuffer.Size,
          outBuffer.DangerousGetHandle(),
          outBuffer.Size,
          out returnSize,
          new IntPtr(task.OverlappedPtr));

        // True means the request finished during the call. A handle bound to a completion port
        // still gets a completion packet, so the callback still runs and disposes the task.
        if (deviceIOControlResult == true)
        {
          task.CompletedSynchronously = true;
        }
        else
        {
          // Check if I/O operation is underway
          CheckIOPending(task);
        }

        result = task;
        // Clearing task hands it over to the pending I/O, so finally does not free an OVERLAPPED
        // the kernel may still write to. The completion callback disposes it instead.
        task = null;
      }
      catch (Exception ex)
      {
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), @"IOSession.BeginControl() - Unexpected failure occurred: " + ex.Message);
      }
      finally
      {
        // Dispose the I/O task
        if (task != null)
        {
          // Runs only when something threw before the handoff. It frees the OVERLAPPED and the
          // task's buffers.
          task.Dispose();
        }

        // The add-refs cover only the issuing call, not the time the I/O stays pending.
        m_DeviceHandle.DangerousRelease();
        inBuffer.DangerousRelease();
        outBuffer.DangerousRelease();
      }
      return result;
    }

    /// <summary>
    /// Begin an asynchronous read operation 
    /// </summary>
    /// <param name="buffer">Data buffer</param>
    /// <param name="numBytesToRead">Number of bytes to read</param>
    /// <returns>The I/O Result</returns>
    public unsafe IOResult BeginRead(HwMgr.SafePinnedObject buffer, uint numBytesToRead, HwMgr.OverlapInfoBase overlapInfo = null)
    {
      CheckNotDisposed();

      CheckNotAsynchronous();

      ReadIOTask task = null;
      IOResult result = null;

      try
      {
        // Create an I/O task representing this I/O operation
        if (overlapInfo == null)
        {
          task = new ReadIOTask(buffer, true);
        }
        else
        {
          task = new ReadIOTask(buffer, overlapInfo);
        }

        // Results
        uint returnSize = 0;
        bool readFileResult = false;

        // Dangerous routines directly accessing the OS...
        bool addRefSucceeded = false;
        m_DeviceHandle.DangerousAddRef(ref addRefSucceeded);
        addRefSucceeded = false;
        buffer.DangerousAddRef(ref addRefSucceeded);

        readFileResult = Win32Api.ReadFile(
          m_DeviceHandle.DangerousGetHandle(),
          buffer.DangerousGetHandle(),
          numBytesToRead,
          out returnSize,
          new IntPtr(task.OverlappedPtr));

        if (readFileResult == true)
        {
          task.CompletedSynchronously = true;
        }
        else
        {
          // Check if I/O operation is underway
          CheckIOPending(task);
        }

        result = task;
        task = null;
      }
      catch (Exception ex)
      {
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), @"IOSession.BeginRead() - Unexpected failure occurred: " + ex.Message);
      }
      finally
      {
        // Dispose the I/O task
        if (task != null)
        {
          task.Dispose();
        }

        m_DeviceHandle.DangerousRelease();
        buffer.DangerousRelease();
      }
      return result;
    }


    /// <summary>
    /// Begin an asynchronous read operation 
    /// </summary>
    /// <param name="pointer">Pointer to the data buffer</param>
    /// <param name="numBytesToRead">Number of bytes to read</param>
    /// <returns>The I/O Result</returns>
    public unsafe IOResult BeginRead(IntPtr pointer, uint numBytesToRead, HwMgr.OverlapInfoBase overlapInfo = null)
    {
      CheckNotDisposed();

      CheckNotAsynchronous();

      ReadIOTaskFromPointer task = null;
      IOResult result = null;

      try
      {
        // Create an I/O task representing this I/O operation
        if (overlapInfo == null)
        {
          // The pointer is neither pinned nor add-ref'd. The caller must keep that memory valid
          // and unmoved until the read completes.
          task = new ReadIOTaskFromPointer(pointer, true);
        }
        else
        {
          task = new ReadIOTaskFromPointer(pointer, overlapInfo);
        }

        // Results
        uint returnSize = 0;
        bool readFileResult = false;

        bool addRefSucceeded = false;
        m_DeviceHandle.DangerousAddRef(ref addRefSucceeded);
        
        readFileResult = Win32Api.ReadFile(
          m_DeviceHandle.DangerousGetHandle(),
          pointer,
          numBytesToRead,
          out returnSize,
          new IntPtr(task.OverlappedPtr));

        if (readFileResult == true)
        {
          task.CompletedSynchronously = true;
        }
        else
        {
          // Check if I/O operation is underway
          CheckIOPending(task);
        }

        result = task;
        task = null;
      }
      catch (Exception ex)
      {
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), @"IOSession.BeginRead() - Unexpected failure occurred: " + ex.Message);
      }
      finally
      {
        // Dispose the I/O task
        if (task != null)
        {
          task.Dispose();
        }

        // Only the device handle was add-ref'd in this overload, so only it is released.
        m_DeviceHandle.DangerousRelease();
      }
      return result;
    }


    /// <summary>
    /// Begin an asynchronous write operation 
    /// </summary>
    /// <param name="buffer">Data buffer</param>
    /// <param name="numBytesToWrite">Number of bytes to write</param>
    /// <returns>The I/O Result</returns>
    public unsafe IOResult BeginWrite(HwMgr.SafePinnedObject buffer, uint numBytesToWrite, HwMgr.OverlapInfoBase overlapInfo = null)
    {
      CheckNotDisposed();

      CheckNotAsynchronous();

      WriteIOTask task = null;
      IOResult result = null;

      try
      {
        // Create an I/O task representing this I/O operation
        if (overlapInfo == null)
        {
          task = new WriteIOTask(buffer, true);
        }
        else
        {
          task = new WriteIOTask(buffer, overlapInfo);
        }

        // Results
        uint returnSize = 0;
        bool writeFileResult = false;

        // Dangerous routines directly accessing the OS...
        bool addRefSucceeded = false;
        m_DeviceHandle.DangerousAddRef(ref addRefSucceeded);
        addRefSucceeded = false;
        buffer.DangerousAddRef(ref addRefSucceeded);

        writeFileResult = Win32Api.WriteFile(
          m_DeviceHandle.DangerousGetHandle(),
          buffer.DangerousGetHandle(),
          numBytesToWrite,
          out returnSize,
          new IntPtr(task.OverlappedPtr));

        if (writeFileResult == true)
        {
          task.CompletedSynchronously = true;
        }
        else
        {
          // Check if I/O operation is underway
          CheckIOPending(task);
        }

        result = task;
        // Same handoff as in BeginControl: the completion callback now owns the task.
        task = null;
      }
      catch (Exception ex)
      {
        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), @"IOSession.BeginWrite() - Unexpected failure occurred: " + ex.Message);
      }
      finally
      {
        // Dispose the I/O task
        if (task != null)
        {
          task.Dispose();
        }

        m_DeviceHandle.DangerousRelease();
        buffer.DangerousRelease();
      }

      return result;
    }

    /// <summary>
    /// Obtains the results from an asynchronous I/O operation. This routine will block until either 
    /// an I/O operation completes or the specified time-out expires
    /// </summary>
    /// <param name="ioResult">object that represents the pending I/O operation</param>
    /// <param name="optionalWaitEvents">Optional collection of events to wait for</param>
    /// <param name="msTimeout">Duration of the time-out in miliseconds</param>
    /// <returns>
    /// The following values have a special meaning:
    /// 0 .. optionalWaitEvents.Count - SUCCESS - The index of the I/O operation 
    /// optionalWaitEvents[index - 1] is the I/O operation completion event            
    /// Timeout (0x102) - FAILURE - The message time-out expired. This value is also defined in Winerror.h
    /// Failed - FAILURE - The routine failed         
    ///	</returns>
    public int EndIO(IOResult ioResult
      , List<WaitHandle> optionalWaitEvents = null
      , int msTimeout = int.MaxValue)
    {
      // Check the object state
      CheckNotDisposed();

      // Check that is not synchronous
      CheckNotAsynchronous();

      // Check for valid argument
      IOTask task = ioResult as IOTask;

      // Only tasks created by this class are accepted; any other IAsyncResult throws.
      if (task == null)
      {
        throw new System.ArgumentException("IOSession.EndIO() - Invalid argument", "ioResult");
      }

      // Build list of waitable objects 
      List<WaitHandle> waitHandles = new List<WaitHandle>();

      // First item in the waitables is
      // Async I/O operation completion object
      waitHandles.Add(task.AsyncWaitHandle);

      // Add additional waitable objects
      if (optionalWaitEvents != null)
      {
        // WaitAny takes at most 64 handles, so at most 63 extra events fit alongside the
        // completion handle.
        waitHandles.AddRange(optionalWaitEvents);
      }

      // Returns 0 when the I/O completed, i for optionalWaitEvents[i - 1], or
      // WaitHandle.WaitTimeout (258, 0x102). If several handles are signalled, the lowest index
      // wins, so completion takes priority. The default int.MaxValue ms is about 24.8 days, not an
      // infinite wait.
      return WaitHandle.WaitAny(waitHandles.ToArray(), msTimeout, false);
    }

    /// <summary>
    /// Obtains the results from an asynchronous I/O operation. This routine will block until either 
    /// an I/O operation completes or the specified time-out expires
    /// </summary>
    /// <param name="overlapInfo">overlap structure of the pending I/O operation</param>
    /// <param name="optionalWaitEvents">Optional collection of events to wait for</param>
    /// <param name="msTimeout">Duration of the time-out in miliseconds</param>
    /// <returns>
    /// The following values have a special meaning:
    /// 0 .. optionalWaitEvents.Count - SUCCESS - The index of the I/O operation 
    /// optionalWaitEvents[index - 1] is the I/O operation completion event            
    /// Timeout (0x102) - FAILURE - The message time-out expired. This value is also defined in Winerror.h
    /// Failed - FAILURE - The routine failed         
    ///	</returns>
    public int EndIO(HwMgr.OverlapInfoBase overlapInfo
      , List<WaitHandle> optionalWaitEvents = null
      , int msTimeout = int.MaxValue)
    {
      // Check the object state
      this.CheckNotDisposed();

      // Check that is not synchronous
      this.CheckNotAsynchronous();
    
      // Check for valid argument
      if (overlapInfo == null)
      {
        throw new System.ArgumentException("IOSession.EndIO() - Invalid argument", "overlapInfo");
      }

      // Build list of waitable objects 
      List<WaitHandle> waitHandles = new List<WaitHandle>();

      // First item in the waitables is
      // Async I/O operation completion object
      waitHandles.Add(overlapInfo.WaitHandle);

      // Add additional waitable objects
      if (optionalWaitEvents != null)
      {
        waitHandles.AddRange(optionalWaitEvents);
      }


      // Same return codes as the IOResult overload; index 0 is the OverlapInfoBase's wait handle.
      return WaitHandle.WaitAny(waitHandles.ToArray(), msTimeout, false);
    }

    /// <summary>
    /// Retrieves the results of a specified I/O operation and reports the number of bytes 
    /// transferred by that operation.
    /// Callers should be able to obtain results from asynchronous IO operations by calling 
    /// either the EndIO() or GetResult() routines
    /// </summary>
    /// <param name="ioResult">object that represents the pending I/O operation</param>
    /// <param name="numberOfBytesTransferred">The function sets this parameter to the 
    /// number of bytes actually transferred by the I/O operation</param>
    /// <returns>
    /// TRUE - SUCCESS - The I/O operation has completed and the results are valid            
    /// FALSE - FAILURE - The I/O operation has not completed. 
    /// Use GetLastError() to retrieve extended error information= 
    ///	</returns>
    /// @remarks For more information, see GetOverlappedResult in the Windows SDK.           
    public unsafe bool GetResult(IOResult ioResult, out uint numberOfBytesTransferred)
    {

      // Check the object state
      CheckNotDisposed();

      // Check that is not synchronous
      CheckNotAsynchronous();



      // Check for valid argument
      IOTask task = ioResult as IOTask;

      if (task == null)
      {
        throw new System.ArgumentException("IOSession.GetResult() - Invalid argument", "ioResult");
      }

      // The completion callback has stored the results and freed the overlapped structure
      if (task.IsCompleted)
      {
        // Once the callback has run, the OVERLAPPED has been freed, so the results come from the
        // fields it stored. Success means error code 0.
        numberOfBytesTransferred = task.NumBytesTransferred;
        return task.ErrorCode == 0;
      }

      bool retValue = false;
      try
      {
        bool addRefSucceeded = false;
        m_DeviceHandle.DangerousAddRef(ref addRefSucceeded);

        // With bWait false, this returns false and sets ERROR_IO_INCOMPLETE while the request is
        // still pending.
        retValue = Win32Api.GetOverlappedResult(
                      m_DeviceHandle.DangerousGetHandle(),
                      new IntPtr(task.OverlappedPtr),
                      out numberOfBytesTransferred,
                      false);
      }
      finally
      {
        m_DeviceHandle.DangerousRelease();
      }

      return retValue;
    }

    /// <summary>
    /// Cancels all pending input and output (I/O) operations for the file handle regardless of the thread
    /// one which the I/O operation is being issued (except for I/O operations issued directly or indirectly by the system and error-mode APC functions). 
    /// </summary>
    /// <returns>true on success, false otherwise</returns>
    public bool CancelIO()
    {
      CheckNotDisposed();

      try
      {
        bool addRefSucceeded = false;
        m_DeviceHandle.DangerousAddRef(ref addRefSucceeded);
        // CancelIo reaches only requests issued by the calling thread. Cancelled requests still
        // complete through the callback, carrying ERROR_OPERATION_ABORTED.
        return Win32Api.CancelIo(m_DeviceHandle.DangerousGetHandle());
      }
      finally
      {
        m_DeviceHandle.DangerousRelease();
      }
    }

    /// <summary>
    /// Gets the calling thread's last-error code value
    /// </summary>
    /// <returns>The last-error code value</returns>
    public int GetLastError()
    {
      // Returns the code saved from the last SetLastError P/Invoke on this thread, so call it
      // before any other interop call.
      return Marshal.GetLastWin32Error();
    }

    /// <summary>
    /// Checks state of an asynchronous I/O operation 
    /// </summary>
    /// <param name="task">I/O task representing an I/O operation</param>
    private void CheckIOPending(IOTask task)
    {
      bool ioPending = true;
      // Read right after the failed call, before anything can replace the thread's last error.
      int retCode = Marshal.GetLastWin32Error();

      // ERROR_IO_PENDING is the only failure that means the request was queued and a completion
      // will follow.
      if (retCode != 0x3e5)  // ERROR_IO_PENDING
      {
        // Any other code means the request failed when issued and no completion is queued. The
        // code is kept and IOPending stays false.
        task.ErrorCode = (uint)retCode;
        ioPending = false;
      }

      // update task state
      task.IOPending = ioPending;
    }

    /// <summary>
    /// Checks that instance not yet disposed and throws an exception if true
    /// </summary>
    private void CheckNotDisposed()
    {
      if (m_Disposed)
      {
        throw new System.ObjectDisposedException("IOSession.CheckNotDisposed() - This instance has already been disposed");
      }
    }

    /// <summary>
    /// Checks that the instance is setup for asynchronous I/O and throws an exception if false
    /// </summary>
    private void CheckNotAsynchronous()
    {
      if (m_Asynchronous == false)
      {
        throw new Exception("IOSession.CheckNotAsynchronous() - I/O session is not setup for asynchronous I/O. " +
          "Call synchronous I/O methods instead");
      }
    }

    /// <summary>
    /// Checks that the instance is setup for synchronous I/O and throws an exception if false
    /// </summary>
    private void CheckNotSynchronous()
    {
      if (m_Asynchronous)
      {
        throw new Exception("IOSession.CheckNotSynchronous() - I/O session is not setup for synchronous I/O. " +
          "Call asynchronous I/O methods instead");
      }
    }

    /// <summary>
    /// Converts FileAccess 'Enum' object to Win32API 'uint' constant
    /// </summary>
    /// <param name="access">File access flags</param>
    /// <returns>Win32API equivalent</returns>
    private uint ConvertToWin32ApiConstant(FileAccess access)
    {
      // Values not listed below stay 0, which CreateFile takes as no read or write access.
      uint retVal = 0;

      switch (access)
      {
        case FileAccess.Read:
          retVal = 0x80000000;
          break;
        case FileAccess.Write:
          retVal = 0x40000000;
          break;
        case FileAccess.ReadWrite:
          retVal = 0x80000000 | 0x40000000;
          break;
      }

      return retVal;
    }

    /// <summary>
    /// Converts FileShare 'Enum' object to Win32API 'uint' constant
    /// </summary>
    /// <param name="share">File access flags</param>
    /// <returns>Win32API equivalent</returns>
    private uint ConvertToWin32ApiConstant(FileShare share)
    {
      uint retVal = 0;

      switch (share)
      {
        case FileShare.Read:
          retVal = 0x00000001;
          break;
        case FileShare.Write:
          retVal = 0x00000002;
          break;
        case FileShare.ReadWrite:
          retVal = 0x00000001 | 0x00000002;
          break;
        // FileShare.Delete, Inheritable, and combinations such as ReadWrite | Delete land here and
        // open the device without sharing.
        case FileShare.None:
        default:
          retVal = 0x00000000;
          break;
      }

      return retVal;
    }
  }

  /// <summary>
  /// Internal class respresenting an I/O task structure (ref: WIN32 IRP)
  /// </summary>
  abstract class IOTask : IOResult, IDisposable
  {

    /// <summary>
    /// Overlapped structure is known by this name in the .Net Framework
    /// </summary>
    internal unsafe readonly NativeOverlapped* m_NativeOverlapped;

    /// <summary>
    /// This class implements IOResult (IAsyncResult) interface
    /// </summary>
    internal readonly EventWaitHandle m_AsyncWaitHandle;
    internal readonly Object m_AsyncState;

    /// <summary>
    /// Number of bytes transferred by the task
    /// </summary>
    internal uint m_NumBytesTransferred;

    /// <summary>
    /// Error code
    /// </summary>
    internal uint m_ErrorCode;

    /// <summary>
    /// Flag to indicate whether the I/O operation completed synchronously or not
    /// </summary>
    internal bool m_CompletedSynchronously = false;

    /// <summary>
    /// Flag to indicate whether the I/O operation completed or not
    /// </summary>
    internal bool m_Completed = false;

    /// <summary>
    /// Flag to indicate if I/O operation is underway
    /// </summary>
    internal bool m_IOPending = false;

    /// <summary>
    /// Flag to indicate whether asynchronous I/O is supported or not
    /// </summary>
    internal bool m_Asynchronous;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="asynchronous"></param>
    internal unsafe IOTask(bool asynchronous)
    {
      m_Asynchronous = asynchronous;

      // Generate unique object for this task's 'async' state
      m_AsyncState = new Object();

      // Init this task's state
      m_CompletedSynchronously = false;
      m_Completed = false;
      m_IOPending = false;
      m_NumBytesTransferred = 0;
      m_ErrorCode = 0;

      // When asynchronous is false, no event or OVERLAPPED is created, so AsyncWaitHandle and
      // OverlappedPtr are null. The event is manual-reset, so once set, every later wait on it
      // returns at once.
      if (m_Asynchronous)
      {
        // Create synchronization event for this task
        m_AsyncWaitHandle = new EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);

        // Create a Win32 'Overlapped' (structure) and bind the 'Task' completion callback to it.
        // The packed native structure is not moved by the garbage collector until it is freed
        Overlapped ov = new Overlapped();
        // UnsafePack does not capture the execution context. Its null user data pins nothing, so
        // the SafePinnedObject buffers must stay pinned on their own. The packed structure keeps
        // the callback, and with it this task, alive until Overlapped.Free.
        m_NativeOverlapped = ov.UnsafePack(new IOCompletionCallback(TaskCompletionCallback), null);
      }
    }

    /// <summary>
    /// Takes the caller's event and native OVERLAPPED as they are. This task never packs one, yet
    /// Dispose still unpacks and frees it.
    /// </summary>
    internal unsafe IOTask(HwMgr.OverlapInfoBase overlap)
    {
      m_Asynchronous = true;

      // Generate unique object for this task's 'async' state
      m_AsyncState = new Object();

      // Init this task's state
      m_CompletedSynchronously = false;
      m_Completed = false;
      m_IOPending = false;
      m_NumBytesTransferred = 0;
      m_ErrorCode = 0;

      // The event belongs to the caller, and the task never disposes it.
      m_AsyncWaitHandle = overlap.WaitHandle;
      m_NativeOverlapped = overlap.OverlapBuffer;
    }

    /// <summary>
    /// Dispose this object
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    bool m_Disposed;
    /// <summary>
    /// Called by IDispose interface. It is also called by the finalizer
    /// </summary>
    /// <param name="disposing">
    /// If true, Dispose() was called otherwise, the finalizer was called
    /// </param>
    protected virtual unsafe void Dispose(bool disposing)
    {
      if (!m_Disposed)
      {
        // Runs whatever the value of disposing, because the native OVERLAPPED is unmanaged memory.
        if (m_Asynchronous)
        {
          // Free 'Overlapped' 
          Overlapped.Unpack(m_NativeOverlapped);
          // Each packed OVERLAPPED may be freed only once, which m_Disposed guards. After this,
          // OverlappedPtr points to freed memory.
          Overlapped.Free(m_NativeOverlapped);
        }

        m_Disposed = true;
      }
    }

    //
    // Imported from interface IOResult (IAsyncResult)
    //
    public uint NumBytesTransferred
    {
      get
      {
        return m_NumBytesTransferred;
      }
      internal set
      {
        m_NumBytesTransferred = value;
      }
    }

    public uint ErrorCode
    {
      get
      {
        return m_ErrorCode;
      }

      internal set
      {
        m_ErrorCode = value;
      }
    }

    public bool IOPending
    {
      get
      {
        return m_IOPending;
      }

      internal set
      {
        m_IOPending = value;
      }
    }

    public bool IsCompleted
    {
      get
      {
        return m_Completed;
      }

      internal set
      {
        m_Completed = value;
      }
    }

    public bool CompletedSynchronously
    {
      get
      {
        return m_CompletedSynchronously;
      }

      internal set
      {
        m_CompletedSynchronously = value;
      }
    }

    //
    // Imported from interface IAsyncResult
    //
    public Object AsyncState
    {
      get
      {
        return m_AsyncState;
      }
    }

    public WaitHandle AsyncWaitHandle
    {
      get
      {
        return m_AsyncWaitHandle;
      }
    }

    internal unsafe NativeOverlapped* OverlappedPtr
    {
      get
      {
        return m_NativeOverlapped;
      }
    }

    /// <summary>
    /// Async I/O task completion callback
    /// </summary>
    /// <param name="errorCode"></param>
    /// <param name="numBytes"></param>
    /// <param name="overlapped"></param>
    internal unsafe void TaskCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* overlapped)
    {
      // Runs on a pool thread once the kernel is done with the OVERLAPPED, which is why the task
      // can free it here. Disposal also disposes the task's pinned buffers. Set sits in finally so
      // waiters wake even if disposal throws.
      try
      {
        // The results are stored before the event is set, so a caller woken in EndIO sees them.
        m_ErrorCode = errorCode;
        m_NumBytesTransferred = numBytes;
        // Set before Dispose frees the OVERLAPPED, which steers GetResult to the stored fields.
        m_Completed = true;
      }
      finally
      {
        // Dispose the I/O task
        this.Dispose();

        // Signal the async wait handle - this will wake up clients
        // blocked waiting for this IO task to complete
        m_AsyncWaitHandle.Set();
      }
    }
  }

  /// <summary>
  /// Holds both ioctl buffers; disposing the task disposes them.
  /// </summary>
  class ControlIOTask : IOTask
  {
    internal readonly HwMgr.SafePinnedObject m_InBuffer;
    internal readonly HwMgr.SafePinnedObject m_OutBuffer;

    internal ControlIOTask(HwMgr.SafePinnedObject inBuffer, HwMgr.SafePinnedObject outBuffer, bool asynchronous)
                          : base(asynchronous)
    {
      m_InBuffer = inBuffer;
      m_OutBuffer = outBuffer;
    }


    internal ControlIOTask(HwMgr.SafePinnedObject inBuffer, HwMgr.SafePinnedObject outBuffer, HwMgr.OverlapInfoBase overlap)
                          : base (overlap)
    {
      m_InBuffer = inBuffer;
      m_OutBuffer = outBuffer;
    }

    /// <summary>
    /// Each class in the hierarchy keeps its own m_Disposed, so each level runs its cleanup only
    /// once.
    /// </summary>
    bool m_Disposed;
    /// <summary>
    /// Called by IDispose interface. It is also called by the finalizer
    /// </summary>
    /// <param name="disposing">
    /// If true, Dispose() was called otherwise, the finalizer was called
    /// </param>
    protected override void Dispose(bool disposing)
    {
      if (!m_Disposed)
      {
        try
        {
          // The buffers are managed objects and are touched only when disposing is true.
          if (disposing)
          {
            //Free the pinned data
            m_InBuffer.Dispose();
            m_OutBuffer.Dispose();
          }
          m_Disposed = true;
        }
        finally
        {
          // In finally, so the OVERLAPPED is freed even when disposing a buffer throws.
          base.Dispose(disposing);
        }
      }
    }
  }

  class ReadIOTask : IOTask
  {
    internal readonly HwMgr.SafePinnedObject m_Buffer;

    bool m_Disposed;

    internal ReadIOTask(HwMgr.SafePinnedObject buffer, bool asynchronous):base(asynchronous)
    {
      m_Buffer = buffer;
    }
    internal ReadIOTask(HwMgr.SafePinnedObject buffer, HwMgr.OverlapInfoBase overlap):base(overlap)
    {
      m_Buffer = buffer;
    }

    /// <summary>
    /// Called by IDispose interface. It is also called by the finalizer
    /// </summary>
    /// <param name="disposing">
    /// If true, Dispose() was called otherwise, the finalizer was called
    /// </param>
    protected override void Dispose(bool disposing)
    {
      if (!m_Disposed)
      {
        try
        {
          if (disposing)
          {
            // Free the pinned data
            m_Buffer.Dispose();
          }
          m_Disposed = true;
        }
        finally
        {
          base.Dispose(disposing);
        }
      }

      // no explicit free required
      }
  }

  class WriteIOTask : IOTask
  {
    internal readonly HwMgr.SafePinnedObject m_Buffer;

    bool m_Disposed;

    internal WriteIOTask(HwMgr.SafePinnedObject buffer, bool asynchronous):base(asynchronous)
    {
      m_Buffer = buffer;
    }
    internal WriteIOTask(HwMgr.SafePinnedObject buffer, HwMgr.OverlapInfoBase overlap) : base(overlap)
    {
      m_Buffer = buffer;
    }

    /// <summary>
    /// Called by IDispose interface. It is also called by the finalizer
    /// </summary>
    /// <param name="disposing">
    /// If true, Dispose() was called otherwise, the finalizer was called
    /// </param>
    protected override void Dispose(bool disposing)
    {
      if (!m_Disposed)
      {
        try
        {
          if (disposing)
          {
            // Free the pinned data
            m_Buffer.Dispose();
          }
          m_Disposed = true;
        }
        finally
        {
          base.Dispose(disposing);
        }
      }

      // no explicit free required
    }
  }

  /// <summary>
  /// The buffer memory belongs to the caller, and this task never frees it.
  /// </summary>
  class ReadIOTaskFromPointer : IOTask
  {
    internal IntPtr m_Pointer;

    bool m_Disposed;

    internal ReadIOTaskFromPointer(IntPtr buffer, bool asynchronous) : base(asynchronous)
    {
      m_Pointer = buffer;
    }
    internal ReadIOTaskFromPointer(IntPtr buffer, HwMgr.OverlapInfoBase overlap) : base(overlap)
    {
      m_Pointer = buffer;
    }

    /// <summary>
    /// Called by IDispose interface. It is also called by the finalizer
    /// </summary>
    /// <param name="disposing">
    /// If true, Dispose() was called otherwise, the finalizer was called
    /// </param>
    protected override void Dispose(bool disposing)
    {
      if (!m_Disposed)
      {
        try
        {
          if (disposing)
          {
            // Drop the reference to the caller's memory
            m_Pointer = IntPtr.Zero;
          }
          m_Disposed = true;
        }
        finally
        {
          base.Dispose(disposing);
        }
      }

      // no explicit free required
    }
  }

}
