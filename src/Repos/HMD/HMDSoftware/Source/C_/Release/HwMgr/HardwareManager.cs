using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace HwMgr
{
  /// <summary>
  /// The hardware manager: opens the devices of the DMA driver
  /// </summary>
  public class HardwareManager
  {
    /// <summary>
    /// The one instance
    /// </summary>
    static readonly HardwareManager m_Instance = new HardwareManager();

    /// <summary>
    /// Constructor - only the one instance is made
    /// </summary>
    HardwareManager()
    {
    }

    /// <summary>
    /// The one instance of the hardware manager
    /// </summary>
    public static HardwareManager Instance
    {
      get
      {
        return m_Instance;
      }
    }

    /// <summary>
    /// Opens a device of the DMA driver for overlapped I/O
    /// </summary>
    /// <param name="deviceName">Name of the DMA device</param>
    /// <param name="suffix">Suffix of the device file</param>
    /// <returns>The device, holding a new handle</returns>
    public PciDevice GetPciDevice(string deviceName, string suffix)
    {
      SafeFileHandle handle = CreateFile(@"\\.\" + deviceName + suffix,
        0x80000000 | 0x40000000, // GENERIC_READ | GENERIC_WRITE
        0x00000001 | 0x00000002, // FILE_SHARE_READ | FILE_SHARE_WRITE
        IntPtr.Zero,
        3, // OPEN_EXISTING
        0x40000000, // FILE_FLAG_OVERLAPPED
        IntPtr.Zero);

      if (handle.IsInvalid)
      {
        throw new Win32Exception(Marshal.GetLastWin32Error(), @"HardwareManager.GetPciDevice() - Failed to open the DMA device " + deviceName + suffix);
      }

      ThreadPool.BindHandle(handle);

      return new PciDevice(handle);
    }

    /// <summary>
    /// Creates or opens a file or I/O device
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);
  }

  /// <summary>
  /// A device of the DMA driver
  /// </summary>
  public class PciDevice
  {
    /// <summary>
    /// Handle of the opened device
    /// </summary>
    SafeFileHandle m_DeviceId;

    /// <summary>
    /// Constructor - holds the handle of an opened device
    /// </summary>
    /// <param name="deviceId">Handle of the opened device</param>
    internal PciDevice(SafeFileHandle deviceId)
    {
      m_DeviceId = deviceId;
    }

    /// <summary>
    /// Handle of the opened device
    /// </summary>
    public SafeFileHandle DeviceId
    {
      get
      {
        return m_DeviceId;
      }
    }
  }
}
