using System;
using System.Runtime.InteropServices;

namespace HwMgr
{
  /// <summary>
  /// Pins a managed object (a byte array, a struct) for native I/O.
  /// The handle is the address of the pinned object; releasing the handle unpins it
  /// </summary>
  public class SafePinnedObject : SafeHandle
  {
    /// <summary>
    /// Handle keeping the object pinned
    /// </summary>
    GCHandle m_PinHandle;

    /// <summary>
    /// Size of the pinned object in bytes
    /// </summary>
    uint m_Size;

    /// <summary>
    /// Constructor - pins the object
    /// </summary>
    /// <param name="obj">Object to pin (an array or a struct of blittable types)</param>
    public SafePinnedObject(object obj)
      : base(IntPtr.Zero, true)
    {
      m_PinHandle = GCHandle.Alloc(obj, GCHandleType.Pinned);
      SetHandle(m_PinHandle.AddrOfPinnedObject());

      Array array = obj as Array;
      if (array != null)
      {
        m_Size = (uint)(array.Length * Marshal.SizeOf(array.GetType().GetElementType()));
      }
      else
      {
        m_Size = (uint)Marshal.SizeOf(obj);
      }
    }

    /// <summary>
    /// Size of the pinned object in bytes
    /// </summary>
    public uint Size
    {
      get
      {
        return m_Size;
      }
    }

    /// <summary>
    /// True when no object is pinned
    /// </summary>
    public override bool IsInvalid
    {
      get
      {
        return handle == IntPtr.Zero;
      }
    }

    /// <summary>
    /// Unpins the object
    /// </summary>
    /// <returns>True</returns>
    protected override bool ReleaseHandle()
    {
      m_PinHandle.Free();
      return true;
    }
  }
}
