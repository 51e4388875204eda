// Managed half of the stand-in for Windows' kernel32 (not the real one): hands libkernel32.so
// the means to set a .NET event given its handle, which C cannot do.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Stubs
{
  /// <summary>
  /// Starts the stand-in for Windows' kernel32
  /// </summary>
  public static class Kernel32Stub
  {
    /// <summary>
    /// Sets the event whose handle is given
    /// </summary>
    delegate void SetEventCallback(IntPtr eventHandle);

    /// <summary>
    /// Kept here so that the collector leaves the delegate that native code calls
    /// </summary>
    static readonly SetEventCallback m_SetEvent = SetEvent;

    /// <summary>
    /// Hands libkernel32.so the delegate that sets an event
    /// </summary>
    [DllImport("kernel32")]
    static extern void Kernel32StubSetEventCallback(SetEventCallback setEvent);

    /// <summary>
    /// Starts the stand-in: call it first
    /// </summary>
    public static void Start()
    {
      Kernel32StubSetEventCallback(m_SetEvent);
    }

    /// <summary>
    /// Sets the event whose handle is given
    /// </summary>
    /// <param name="eventHandle">Handle of the event</param>
    static void SetEvent(IntPtr eventHandle)
    {
      new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(eventHandle, false) }.Set();
    }
  }
}
