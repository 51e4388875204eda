/*
 * Takes a path and a text, then opens three sessions on that path one after another: one writes
 * the text's UTF-8 bytes, one reads back the same number of bytes asynchronously, and one sends
 * the bytes through a device control call into an output buffer of the same length. Each session
 * is disposed before the next one opens, and any exception ends the run with exit code 1.
 */
using System;
using System.IO;
using System.Text;
using HwMgr;
using NativeWrapper;

namespace NativeWrapperExample
{
  /// <summary>
  /// Writes a text to a file, reads it back asynchronously and sends it through a device control
  /// </summary>
  static class Program
  {
    static int Main(string[] args)
    {
      // Exactly two arguments are required; any other count prints the usage line and returns 2
      // before anything is started.
      if (args.Length != 2)
      {
        Console.Error.WriteLine("usage: NativeWrapperExample PATH TEXT");
        return 2;
      }
      Stubs.Kernel32Stub.Start();

      byte[] text = Encoding.UTF8.GetBytes(args[1]);
      try
      {
        using (IOSession session = new IOSession(args[0], FileAccess.ReadWrite, FileShare.ReadWrite, false))
        {
          IOResult written = session.Write(new SafePinnedObject(text), (uint)text.Length);
          Console.WriteLine("wrote {0} bytes", written.NumBytesTransferred);
        }

        using (IOSession session = new IOSession(args[0], FileAccess.ReadWrite, FileShare.ReadWrite, true))
        {
          byte[] data = new byte[text.Length];
          OverlapInfoBase overlap = new OverlapInfoBase();
          IOResult read = session.BeginRead(new SafePinnedObject(data), (uint)data.Length, overlap);
          uint numBytesRead = 0;
          // The text is printed only when EndIO returns 0 within the 5000 limit and GetResult
          // succeeds; otherwise nothing is printed for the read.
          if (session.EndIO(overlap, null, 5000) == 0 && session.GetResult(read, out numBytesRead))
          {
            Console.WriteLine("read {0} bytes: {1}", numBytesRead, Encoding.UTF8.GetString(data, 0, (int)numBytesRead));
          }
        }

        using (IOSession session = new IOSession(args[0], FileAccess.ReadWrite, FileShare.ReadWrite, false))
        {
          byte[] output = new byte[text.Length];
          IOResult control = session.Control(0x222000, new SafePinnedObject(text), new SafePinnedObject(output));
          Console.WriteLine("control returned {0} bytes: {1}", control.NumBytesTransferred, Encoding.UTF8.GetString(output, 0, (int)control.NumBytesTransferred));
        }
      }
      catch (Exception ex)
      {
        Console.Error.WriteLine(ex.Message);
        return 1;
      }
      return 0;
    }
  }
}
