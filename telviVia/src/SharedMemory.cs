using System;
using System.IO.MemoryMappedFiles;

namespace telviVia
{
    /// <summary>
    /// A named block of shared memory of the given size, created or opened, mapped at Address
    /// while this object lives.
    /// </summary>
    public unsafe class SharedMemory : IDisposable
    {
        private readonly MemoryMappedFile m_File;
        private readonly MemoryMappedViewAccessor m_View;
        private byte* m_Address;

        public SharedMemory(int size, string mappingName)
        {
            m_File = MemoryMappedFile.CreateOrOpen(mappingName, size);
            m_View = m_File.CreateViewAccessor(0, size);
            m_View.SafeMemoryMappedViewHandle.AcquirePointer(ref m_Address);
        }

        public byte* Address
        {
            get { return m_Address; }
        }

        public void Dispose()
        {
            m_View.SafeMemoryMappedViewHandle.ReleasePointer();
            m_View.Dispose();
            m_File.Dispose();
        }
    }

    /// <summary>
    /// Writes values one after another into the shared block of FileMapping, from its start:
    /// numbers little-endian, strings one byte a character (Latin-1, "?" for the others) with a
    /// terminating zero.
    /// </summary>
    public unsafe class SharedMemoryWriter : IDisposable
    {
        private readonly SharedMemory m_Memory;
        private readonly int m_Size;
        private int m_Position;

        public SharedMemoryWriter(int size)
        {
            m_Size = size;
            m_Memory = new SharedMemory(size, FileMapping.SharedFile);
        }

        public int Length
        {
            get { return m_Position; }
        }

        public void AddBytes(byte[] bytes)
        {
            if (m_Position + bytes.Length > m_Size)
                throw new InvalidOperationException("The shared block is full");
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, (IntPtr)(m_Memory.Address + m_Position), bytes.Length);
            m_Position += bytes.Length;
        }

        public void AddUInt16(ushort value)
        {
            AddBytes(BitConverter.GetBytes(value));
        }

        public void AddUInt32(uint value)
        {
            AddBytes(BitConverter.GetBytes(value));
        }

        public void AddIntPtr(IntPtr value)
        {
            AddBytes(IntPtr.Size == 8 ? BitConverter.GetBytes(value.ToInt64()) : BitConverter.GetBytes(value.ToInt32()));
        }

        public void AddString(string text)
        {
            byte[] bytes = new byte[text.Length + 1];
            System.Text.Encoding.GetEncoding(28591).GetBytes(text, 0, text.Length, bytes, 0);
            AddBytes(bytes);
        }

        public void Dispose()
        {
            m_Memory.Dispose();
        }
    }
}
