using System;

namespace NativeWrapper
{
  /// <summary>
  /// The I/O result interface - subclasses IAsyncResult
  /// </summary>
  public interface IOResult : IAsyncResult
  {
    /// <summary>
    /// True when the request was queued with ERROR_IO_PENDING.
    /// </summary>
    bool IOPending
    {
      get;
    }

    uint ErrorCode
    {
      get;
    }

    uint NumBytesTransferred
    {
      get;
    }

  }  // IOResult
}
