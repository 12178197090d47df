using System;
using System.Linq;
using System.Drawing;
using System.IO;

using System.Runtime.InteropServices;
using DTuneInterface;
using telviVia;


namespace melbeRel
{
    /// <summary>
    /// Serialises context-menu items, including optional bitmaps, into a shared-memory block
    /// through SharedMemoryWriter. Field order and sizes make up the wire format read on the other
    /// side, so changing either breaks that reader.
    /// </summary>
    public static class MenuBuilder
    {
        #region Structures
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RGBQUAD
        {
            public byte rgbBlue;
            public byte rgbGreen;
            public byte rgbRed;
            public byte rgbReserved;
        }

        ///<summary>
        ///The structure is used to ensure
        /// that there is no padding between BITMAPFILEHEADER.bfSize and BITMAPFILEHEADER.bfType
        /// This is due to the fact that the Marshal-Class
        /// uses the sizeof-operator internally to calculate the size to copy. In order to get as
        /// a result of Marshal.SizeOf() with a struct containing ushort and uint values 14 bytes
        /// you have to tell the compiler that there is no padding between the members of the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BITMAPFILEHEADER
        {
            public ushort bfType;
            public uint bfSize;
            public ushort bfReserved1;
            public ushort bfReserved2;
            public uint bfOffBits;
        }

        /// <summary>
        /// This struct has no Pack attribute. Its fields are naturally aligned, so Marshal.SizeOf
        /// is 40.
        /// </summary>
        public struct BITMAPINFOHEADER
        {
            public void Init()
            {
                biSize = (uint)Marshal.SizeOf(this);
            }

            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        /// <summary>
        /// With a 40-byte header and three 4-byte RGBQUADs, this marshals to 52 bytes. Three colour
        /// entries leave room for the bit-field masks GetDIBits may return.
        /// </summary>
        public struct BITMAPINFO
        {
            // Even though the BITMAPINFO structure is variable-length, you can define the structure as below for the simplicity. 
            public BITMAPINFOHEADER bmiHeader;
            public RGBQUAD bmiRgbColors1;
            public RGBQUAD bmiRgbColors2;
            public RGBQUAD bmiRgbColors3;
        }

        public struct BITMAPOBJ
        {
            public int bmType;
            public int bmWidth;
            public int bmHeight;
            public int bmWidthBytes;
            public short bmPlanes;
            public short bmBitsPixel;
            public IntPtr bmBits;
        }
        #endregion

        #region win32 calls
        // DLL functions we need...
        private static uint DIB_RGB_COLORS = 0;   // color table in RGBs

        [DllImport("GDI32.DLL", EntryPoint = "GetObject")]
        private static extern int GetObject(IntPtr hgdiobj, int cbBuffer, IntPtr lpvObject);

        [DllImport("GDI32.DLL", EntryPoint = "GetDIBits")]
        private static extern int GetDIBits(IntPtr hdc, IntPtr hbmp,
            uint uStartScan, uint cScanLines, [Out] byte[] lpvBits, ref BITMAPINFO lpbi,
            uint uUsage);

        [DllImport("USER32.DLL", SetLastError = true)]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("USER32.DLL")]
        private static extern bool ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("GDI32.DLL")]
        private static extern bool DeleteObject(IntPtr hObject);
        #endregion

        #region helper functions
        /// <summary>
        /// Writes a uint32 total size, then a 14-byte BITMAPFILEHEADER, then a 52-byte BITMAPINFO,
        /// then the pixel bytes. Returns false on an exception, and in that case part of the data
        /// may already have been written.
        /// </summary>
        internal static bool ConvertBitmapToRawBytes(SharedMemoryWriter writer, IntPtr hBitmap)
        {
            // A screen DC is enough for GetDIBits. It must be released in the finally block
            // whatever happens.
            IntPtr hScreenDC = GetDC(IntPtr.Zero);

            bool result = true;

            try
            {
                BITMAPFILEHEADER fileComps = new BITMAPFILEHEADER();
                BITMAPINFO bitmapInfo = new BITMAPINFO();
                uint BmFHeaderSize = (uint)Marshal.SizeOf(typeof(BITMAPFILEHEADER));
                uint BmInfoSize = (uint)Marshal.SizeOf(typeof(BITMAPINFO));

                // Container structs for the various headers
                BITMAPOBJ bmpObj = new BITMAPOBJ();

                // Get the size of the bitmap and filling the BMPObj struct
                GetBitmapObject(hBitmap, ref bmpObj);

                // Filling the bitmap info header (GetDIBits requires it)
                bitmapInfo.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));

                // Getting the image size by specifying with null the last argument
                // to GetDIBits to get the image size
                GetDIBits(hScreenDC, hBitmap, 0, (uint)(bmpObj.bmHeight), null, ref bitmapInfo, DIB_RGB_COLORS);

                // This is filled by the first GetDIBits call, which has a null buffer. The return
                // values are not checked, so a failed query leaves 0 here and yields an empty
                // pixel array.
                uint ImageSize = bitmapInfo.bmiHeader.biSizeImage;

                // storage to get the image bytes
                byte[] bitmapContent = new byte[ImageSize];

                //Get the actual GetDIBits
                GetDIBits(hScreenDC, hBitmap, 0, (uint)(bmpObj.bmHeight), bitmapContent, ref bitmapInfo, DIB_RGB_COLORS);

                // Calculate how many byte all the stuff will need
                uint totalsize = ImageSize + BmFHeaderSize + BmInfoSize;
                // Pixels start right after both headers: 14 + 52 = 66 bytes into the file image.
                // For a 16x16 32-bit icon, ImageSize is 1024 and totalsize is 1090.
                fileComps.bfOffBits = BmFHeaderSize + BmInfoSize;

                // Setting the file comps
                fileComps.bfSize = totalsize;
                // 0x4D42 is "BM" when read little-endian.
                fileComps.bfType = 0x4D42;      // Signature Needs to BE this (pretty much like data inside the file...)
                fileComps.bfReserved1 = 0;
                fileComps.bfReserved2 = 0;

                // Get byte representation of FileInfo (no globals stuff should be used by the Marshaller...)
                byte[] fcoms = new byte[BmFHeaderSize];

                // The header is copied through unmanaged memory because Pack = 1 keeps it at 14
                // bytes. Natural alignment would insert padding after bfType.
                CopyBitmapHeader(ref fileComps, fcoms);

                // Add the size of all collected data
                writer.AddUInt32(totalsize);

                // write the bitmap header
                writer.AddBytes(fcoms);

                // Copy the BmInfoHeader into byte array
                byte[] biHeader = new byte[BmInfoSize];
                // The allocation uses BmInfoSize but the copy length uses SizeOf(BITMAPINFO).
                // These are the same value here and must stay equal.
                CopyBitmapInfo(ref bitmapInfo, (Int32)BmInfoSize, biHeader);
                writer.AddBytes(biHeader);

                // AddBytes the raw byte data for the image
                writer.AddBytes(bitmapContent);
            }
            catch (Exception e)
            {
                pelbenexLog.Add("Failed to convert bitmap. Exception={0}", e.Message);
                result = false;
            }
            finally 
            {
                //Don't forget to release the ressource
                ReleaseDC(IntPtr.Zero, hScreenDC);
            }

            return result;
        }

        //------------------------------------------------------
        internal static void GetBitmapObject(IntPtr hBitmap, ref BITMAPOBJ bmpObj)
        {
            // 24 or 32 bytes, depending on pointer size.
            int sizeBmpObj = Marshal.SizeOf(typeof(BITMAPOBJ));

            //allocate a buffer from the maxin memory to avoid garbage collection
            IntPtr IStorage = Marshal.AllocHGlobal(sizeBmpObj);
            Marshal.StructureToPtr(bmpObj, IStorage, false);

            //call the win32
            GetObject(hBitmap, Marshal.SizeOf(typeof(BITMAPOBJ)), IStorage);

            //instantiate the structure
            bmpObj = (BITMAPOBJ)Marshal.PtrToStructure(IStorage, typeof(BITMAPOBJ));

            //free the memory
            Marshal.FreeHGlobal(IStorage);
        }

        //------------------------------------------------------
        internal static void CopyBitmapHeader(ref BITMAPFILEHEADER bmfHeader, byte[] buffer)
        {
            int fileHSize = Marshal.SizeOf(typeof(BITMAPFILEHEADER));

            //allocate a buffer from the maxin memory to avoid garbage collection
            IntPtr ps = Marshal.AllocHGlobal(fileHSize);
            //copy the content
            Marshal.StructureToPtr(bmfHeader, ps, false);
            Marshal.Copy(ps, buffer, 0, fileHSize);
            //free the memory
            Marshal.FreeHGlobal(ps);
        }

        //------------------------------------------------------
        internal static void CopyBitmapInfo(ref BITMAPINFO bmInfo, Int32 BmInfoSize, byte[] buffer)
        {
            //allocate a buffer from the main memory to avoid garbage collection
            System.IntPtr p = Marshal.AllocHGlobal(BmInfoSize);
            //copy the content
            Marshal.StructureToPtr(bmInfo, p, false);
            Marshal.Copy(p, buffer, 0, Marshal.SizeOf(typeof(BITMAPINFO)));
            //free the memory
            Marshal.FreeHGlobal(p);
        }
        #endregion


        #region Public Static API

        /// <summary> 
        /// Builds a message block which is a collection of menu items that are of the following form:
        /// 
        /// Header 
        ///     Main Window Handle
        ///     ProductID (WM_PRODUCTID)
        ///     Total Number of Menu Items in block
        /// For each string item add to block
        ///     Item Len      (number of bytes for this item - not attempting to align) - uint 
        ///     for each item
        ///         Item Indent Level (this is used to indent the item to this level in the context menu)
        ///         Item String Len (not including null char)
        ///         The string
        ///         Menu CMD ID
        ///         Any CMD Paramaters
        ///         
        /// For each popup item add to block
        ///     Item Len
        ///     Item Indent Level
        ///     Item String Len
        ///     The string (popup title)
        ///     Bitmap len (if no bitmap 0)
        ///     bitmap (optional)
        ///     
        /// </summary>
        public static void BuildHeader(SharedMemoryWriter writer, IntPtr hMainWnd, byte[] ProductID, UInt16 nItemsTotal)
        {
            // The header layout is a pointer-sized handle, then the ProductID bytes as given, then
            // a uint16 item count. The count must match the number of items written after it.
            writer.AddIntPtr(hMainWnd);
            writer.AddBytes(ProductID);
            writer.AddUInt16(nItemsTotal);
        }

        public static void BuildStringItem(SharedMemoryWriter writer, String title, uint CmdID, uint CmdParam, bool ischecked)
        {
            // Lengths count characters plus the terminator, which matches the byte count only if
            // AddString writes one byte per character.
            UInt32 titleLen = (UInt32)(title.Length + 1);   //include the \0
            // This menu type code marks a plain string item, as opposed to 32770 for a popup.
            UInt16 MenuType = 32772;
            // 34 is the fixed byte count around the title: 2 + 4 + 4 + 4 + 4 + 2 before it and 4 +
            // 4 + 4 after it. For example, the title "Open" gives titleLen 5 and len 39.
            UInt32 len = titleLen + 34;

            writer.AddUInt16(MenuType);
            writer.AddUInt32(len);
            writer.AddUInt32(0); //no children
            writer.AddUInt32((uint)(ischecked ? 1 : 0));
            writer.AddUInt32(titleLen);
            writer.AddUInt16(0); //explicitly not a heading

            writer.AddString(title);
            writer.AddUInt32(CmdID);
            writer.AddUInt32(CmdParam);
            writer.AddUInt32(0); //no reserved param
        }

        /// <summary>
        /// A Popup is a menu item whose item is to enumerate further popups and or string items.
        /// Utilizes the shared memory menu format that the JNI uses to produce popup items.
        /// </summary>
        /// <param name="writer">IPC/Shared Memory Message Writer</param>
        /// <param name="title">String to display for this menu item</param>
        /// <param name="children">number of children this indicates, including child popups.  Should be smart about counting here.</param>
        /// <param name="icon">an icon to draw alongside this menu item (optional - can be null)</param>
        public static void BuildPopupItem(
            SharedMemoryWriter writer, String title, Int32 children, Bitmap icon)
        {
            UInt32 titleLen = (UInt32)(title.Length + 1);   //include the \0
            UInt16 MenuType = 32770;
            // The fixed part uses the same 34 bytes as a string item. The bitmap block written at
            // the end is not included in len.
            UInt32 len = titleLen + 34;

            writer.AddUInt16(MenuType);
            writer.AddUInt32(len);
            writer.AddUInt32((UInt32)children);
            writer.AddUInt32(0); //deprecated CMD ID
            writer.AddUInt32(titleLen);
            writer.AddUInt16(0); //explicitly not a heading

            writer.AddString(title);
            writer.AddUInt32(UInt32.MaxValue); //explicit parameter indicating a lack of a CMD ID and param
            writer.AddUInt32(UInt32.MaxValue); //explicit parameter indicating a lack of a CMD ID and param

            // A zero length is written in place of the bitmap block, so the reader can skip it.
            // AddBitmap does the same when conversion fails.
            if (icon == null)
                writer.AddUInt32(0);
            else
                AddBitmap(writer, icon);
        }


        internal static void AddBitmap(SharedMemoryWriter writer, Bitmap bitmap)
        {
            bool result = false;

            // GetHbitmap creates a GDI bitmap, deleted once its bytes are written.
            IntPtr hBitmap = bitmap.GetHbitmap();
            if (hBitmap != IntPtr.Zero)
            {
                result = ConvertBitmapToRawBytes(writer, hBitmap);
                DeleteObject(hBitmap);
            }

            if (!result)
            {
                writer.AddUInt32(0);
            }
        }
        #endregion

    }
}
