using System;
using System.Threading;

namespace HwMgr
{
  /// <summary>
  /// A caller-owned overlapped I/O request: the system sets WaitHandle when the request completes
  /// </summary>
  public class OverlapInfoBase
  {
    /// <summary>
    /// Manual-reset event set when the request completes
    /// </summary>
    EventWaitHandle m_WaitHandle;

    /// <summary>
    /// Packed native overlapped structure whose event is m_WaitHandle
    /// </summary>
    unsafe NativeOverlapped* m_OverlapBuffer;

    /// <summary>
    /// Constructor - creates the event and packs an overlapped structure bound to it
    /// </summary>
    /// @remarks The packed structure is freed by the I/O task that uses it
    public unsafe OverlapInfoBase()
    {
      m_WaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

      Overlapped overlapped = new Overlapped(0, 0, m_WaitHandle.SafeWaitHandle.DangerousGetHandle(), null);
      m_OverlapBuffer = overlapped.Pack(null, null);
    }

    /// <summary>
    /// Event set when the request completes
    /// </summary>
    public EventWaitHandle WaitHandle
    {
      get
      {
        return m_WaitHandle;
      }
    }

    /// <summary>
    /// Native overlapped structure handed to the system
    /// </summary>
    public unsafe NativeOverlapped* OverlapBuffer
    {
      get
      {
        return m_OverlapBuffer;
      }
    }
  }
}
