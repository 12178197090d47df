/*
 * Passes a UTF-16 string between processes through a shared memory mapping named by SharedFile:
 * the writer copies the string with its terminator into a new mapping and returns it to the
 * caller, and the reader copies size bytes out and converts them.
 */
using System;
using DTuneInterface;

namespace telviVia
{
  public class FileMapping
  {
    public const string SharedFile = "PDIDTUNEMAP0001";

    public unsafe static string ReadSharedMemoryData(int size)
    {
        string Data;
        using(SharedMemory sharedMem = new SharedMemory(size, SharedFile) )
        {
            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            Win32.CopyMemory((byte*)ptr, sharedMem.Address, size);
            Data = System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
        }

        return Data;
    }

    public unsafe static SharedMemory WriteSharedMemoryData(IntPtr hWnd, string text)
    {
        IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(text);
        // GlobalSize gives the allocation size, which can exceed the string's bytes; the reader's
        // conversion stops at the first null character.
        uint dataSize = Win32.GlobalSize(ptr);
        SharedMemory sm = new SharedMemory((int)dataSize, SharedFile);
        Win32.CopyMemory(sm.Address, (byte*)ptr, (int)dataSize);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
        return sm;
    }
  }
}
