/*
 * Runs IOSession's synchronous, overlapped and device-opening paths against a temporary file,
 * checking the byte counts and error codes in each IOResult and the bytes that land in
 * SafePinnedObject buffers. The constructor hands Kernel32Stub's event-setting delegate to the
 * native library before any session opens, and Dispose deletes the file. A session is fixed to one
 * mode when opened, and calls of the other mode are expected to throw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using HwMgr;
using NativeWrapper;
using Xunit;

namespace NativeWrapper.Tests
{
  /// <summary>
  /// What IOSession does, run on the stand-in for kernel32
  /// </summary>
  public class IOSessionTests : IDisposable
  {
    /// <summary>
    /// GetTempFileName creates an empty file, so sessions open an existing path; xUnit builds a new
    /// instance for each test, so each test gets its own file.
    /// </summary>
    readonly string m_Path = Path.GetTempFileName();

    public IOSessionTests()
    {
      // Must come before any overlapped request: it gives the native library the delegate that
      // sets a .NET event from its handle, which is how completions signal a WaitHandle.
      Stubs.Kernel32Stub.Start();
    }

    public void Dispose()
    {
      File.Delete(m_Path);
    }

    /// <summary>
    /// The asynchronous flag chooses overlapped mode, which decides whether the plain calls or the
    /// Begin calls are allowed on the session.
    /// </summary>
    IOSession Open(bool asynchronous, FileAccess access = FileAccess.ReadWrite)
    {
      return new IOSession(m_Path, access, FileShare.ReadWrite, asynchronous);
    }

    [Fact]
    public void SynchronousWriteThenRead()
    {
      SafePinnedObject buffer = new SafePinnedObject(new byte[] { 1, 2, 3 });
      using (IOSession session = Open(false))
      {
        IOResult written = session.Write(buffer, 3);
        Assert.Equal(3u, written.NumBytesTransferred);
        Assert.Equal(0u, written.ErrorCode);
        Assert.True(written.IsCompleted);
      }
      // The pinned buffer is closed once the session ends, so a SafePinnedObject passed to a
      // session should not be reused afterwards.
      Assert.True(buffer.IsClosed);

      byte[] data = new byte[3];
      using (IOSession session = Open(false))
      {
        Assert.Equal(3u, session.Read(new SafePinnedObject(data), 3).NumBytesTransferred);
      }
      Assert.Equal(new byte[] { 1, 2, 3 }, data);
    }

    [Fact]
    public void SynchronousWriteOnReadOnlySessionReportsTheError()
    {
      using (IOSession session = Open(false, FileAccess.Read))
      {
        IOResult written = session.Write(new SafePinnedObject(new byte[] { 1 }), 1);
        // A write refused by the access mode gives a nonzero error code and zero bytes instead of
        // an exception.
        Assert.NotEqual(0u, written.ErrorCode);
        Assert.Equal(0u, written.NumBytesTransferred);
      }
    }

    [Fact]
    public void ControlSendsTheInputOfAStructOrArray()
    {
      byte[] output = new byte[8];
      using (IOSession session = Open(false))
      {
        // The int is pinned as a 4-byte struct, so Size is 4 and 4 bytes come back: on a
        // little-endian machine 0x04030201 lies as 1, 2, 3, 4, and the last four bytes of the
        // 8-byte output stay 0.
        IOResult result = session.Control(0x222000, new SafePinnedObject(0x04030201), new SafePinnedObject(output));
        Assert.Equal(4u, result.NumBytesTransferred);
      }
      Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 0, 0 }, output);
    }

    [Fact]
    public void AsynchronousWriteThenRead()
    {
      byte[] data = new byte[2];
      uint written, read, transferred;
      using (IOSession session = Open(true))
      {
        Assert.True(session.GetResult(session.BeginWrite(new SafePinnedObject(new byte[] { 7, 8 }), 2), out written));
        Assert.True(session.GetResult(session.BeginRead(new SafePinnedObject(data), 2), out read));

        // Windows' thread pool runs the completion callback, which frees the overlapped structure
        IOResult completed = session.BeginRead(new SafePinnedObject(new byte[2]), 2);
        // Calls the private completion callback with error code 0, 1 byte and a null overlapped
        // pointer, so GetResult reports 1 byte although 2 were requested.
        completed.GetType().GetMethod("TaskCompletionCallback", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(completed, new object[] { 0u, 1u, null });
        Assert.True(session.GetResult(completed, out transferred));
      }
      Assert.Equal(1u, transferred);
      Assert.Equal(2u, written);
      Assert.Equal(2u, read);
      Assert.Equal(new byte[] { 7, 8 }, data);
    }

    [Fact]
    public void CallerOverlapIsSetWhenTheRequestCompletes()
    {
      File.WriteAllBytes(m_Path, new byte[] { 5, 6 });
      byte[] data = new byte[2];
      OverlapInfoBase overlap = new OverlapInfoBase();
      uint read;
      using (IOSession session = Open(true))
      {
        IOResult result = session.BeginRead(new SafePinnedObject(data), 2, overlap);
        // With no extra events, EndIO returns 0 here: the index of the caller's overlap event,
        // which is set when the read ends.
        Assert.Equal(0, session.EndIO(overlap, null, 5000));
        Assert.True(session.GetResult(result, out read));
      }
      Assert.Equal(2u, read);
      Assert.Equal(new byte[] { 5, 6 }, data);
    }

    [Fact]
    public void AsynchronousReadIntoCallerMemory()
    {
      File.WriteAllBytes(m_Path, new byte[] { 9, 10, 11 });
      IntPtr memory = Marshal.AllocHGlobal(3);
      byte[] data = new byte[3];
      uint read;
      try
      {
        using (IOSession session = Open(true))
        {
          // The native memory must stay allocated until GetResult has returned, which is why
          // FreeHGlobal runs in the finally only after the session has closed.
          Assert.True(session.GetResult(session.BeginRead(memory, 3), out read));
        }
        Marshal.Copy(memory, data, 0, 3);
      }
      finally
      {
        Marshal.FreeHGlobal(memory);
      }
      Assert.Equal(3u, read);
      Assert.Equal(new byte[] { 9, 10, 11 }, data);
    }

    [Fact]
    public void AsynchronousControl()
    {
      byte[] output = new byte[2];
      uint returned;
      using (IOSession session = Open(true))
      {
        IOResult result = session.BeginControl(0x222000, new SafePinnedObject(new byte[] { 3, 4 }), new SafePinnedObject(output));
        Assert.True(session.GetResult(result, out returned));
      }
      Assert.Equal(2u, returned);
      Assert.Equal(new byte[] { 3, 4 }, output);
    }

    [Fact]
    public void EndIOReturnsTheSetOptionalEventOrTimesOut()
    {
      using (IOSession session = Open(true))
      {
        IOResult result = session.BeginRead(new SafePinnedObject(new byte[1]), 1);
        List<WaitHandle> events = new List<WaitHandle> { new ManualResetEvent(false), new ManualResetEvent(true) };
        // The set event is second in the list but comes back as 2, so the request's own handle
        // takes index 0 and the listed events follow it; the read of the empty file has not
        // signalled, as the next call times out with 258, WAIT_TIMEOUT.
        Assert.Equal(2, session.EndIO(result, events, 5000));
        Assert.Equal(258, session.EndIO(result, null, 50));
      }
    }

    [Fact]
    public void WrapsAnOpenHandle()
    {
      using (FileStream stream = new FileStream(m_Path, FileMode.Open, FileAccess.ReadWrite))
      using (IOSession session = new IOSession(stream.SafeFileHandle, false))
      {
        Assert.Equal(2u, session.Write(new SafePinnedObject(new byte[] { 1, 2 }), 2).NumBytesTransferred);
      }
      Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(m_Path));
    }

    [Fact]
    public void OpensAPciDmaDeviceByNameAndSuffix()
    {
      string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(dir);
      File.WriteAllBytes(Path.Combine(dir, "dma0_rx"), new byte[] { 0xd, 0xa });
      // Points device-name lookups at dir, so "dma0" with "_rx" opens dma0_rx there, while
      // "dma1_rx" is absent and opening it throws Win32Exception.
      Environment.SetEnvironmentVariable("WIN32_DEVICE_DIR", dir);
      byte[] data = new byte[2];
      uint read;
      try
      {
        using (IOSession session = new IOSession("dma0", "_rx"))
        {
          Assert.True(session.GetResult(session.BeginRead(new SafePinnedObject(data), 2), out read));
        }
        Assert.Throws<Win32Exception>(() => new IOSession("dma1", "_rx"));
      }
      finally
      {
        Directory.Delete(dir, true);
      }
      Assert.Equal(new byte[] { 0xd, 0xa }, data);
    }

    [Fact]
    public void CancelIO()
    {
      using (IOSession session = Open(true))
      {
        Assert.True(session.CancelIO());
      }
    }

    [Fact]
    public void ChecksOfTheSession()
    {
      // A missing path raises a plain Exception whose message says "Failed to open", unlike the
      // Win32Exception from the device constructor.
      Exception failed = Assert.Throws<Exception>(() => new IOSession(m_Path + ".missing", FileAccess.Read, FileShare.Read, false));
      Assert.Contains("Failed to open", failed.Message);

      IOSession synchronous = Open(false);
      IOSession asynchronous = Open(true);
      Assert.Throws<Exception>(() => synchronous.BeginRead(new SafePinnedObject(new byte[1]), 1));
      Assert.Throws<Exception>(() => asynchronous.Read(new SafePinnedObject(new byte[1]), 1));

      uint transferred;
      // A result that no session made is rejected by EndIO and GetResult with ArgumentException.
      IOResult foreign = new ForeignResult();
      Assert.Throws<ArgumentException>(() => asynchronous.EndIO(foreign));
      Assert.Throws<ArgumentException>(() => asynchronous.GetResult(foreign, out transferred));

      // Once disposed, sessions of either mode throw ObjectDisposedException on any further call.
      synchronous.Dispose();
      asynchronous.Dispose();
      Assert.Throws<ObjectDisposedException>(() => synchronous.Write(new SafePinnedObject(new byte[1]), 1));
      Assert.Throws<ObjectDisposedException>(() => asynchronous.CancelIO());
    }

    /// <summary>
    /// An I/O result that no session made
    /// </summary>
    class ForeignResult : IOResult
    {
      public bool IOPending { get { return false; } }
      public uint ErrorCode { get { return 0; } }
      public uint NumBytesTransferred { get { return 0; } }
      public bool IsCompleted { get { return true; } }
      public WaitHandle AsyncWaitHandle { get { return null; } }
      public object AsyncState { get { return null; } }
      public bool CompletedSynchronously { get { return true; } }
    }
  }
}
