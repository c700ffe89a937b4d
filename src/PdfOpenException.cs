/*
 * Holds two helpers. PdfOpenException reports a failure to open a PDF and can flag the password
 * case. JpegAccess exposes a JPEG byte array to PDFium through the same file-access structure and
 * read callback that PdfDoc uses for files.
 */
using System;
using System.Runtime.InteropServices;

namespace Pidief
{
    internal sealed class PdfOpenException : Exception
    {
        /// <summary>비밀번호가 있어야 열리는 파일이면 true.</summary>
        public bool NeedsPassword { get; set; }
        public PdfOpenException(string message) : base(message) { }
    }

    /// <summary>
    /// JPEG 바이트를 PDFium에 넘기는 FPDF_FILEACCESS. 네이티브 구조체와 읽기 콜백을
    /// Dispose까지 붙잡아 둡니다.
    /// </summary>
    internal sealed class JpegAccess : IDisposable
    {
        public IntPtr Ptr;
        private readonly byte[] _data;
        private Pdfium.GetBlockDelegate _reader;

        public JpegAccess(byte[] data)
        {
            _data = data;
            _reader = (p, pos, buf, size) =>
            {
                // Requests beyond the array return 0, and the sum is taken as ulong so it cannot
                // wrap.
                if ((ulong)pos + size > (ulong)_data.Length) return 0;
                Marshal.Copy(_data, (int)pos, buf, (int)size);
                return 1;
            };
            var info = new Pdfium.FpdfFileAccess
            {
                FileLen = (uint)data.Length,
                GetBlock = Marshal.GetFunctionPointerForDelegate(_reader),
                Param = IntPtr.Zero,
            };
            Ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Pdfium.FpdfFileAccess)));
            Marshal.StructureToPtr(info, Ptr, false);
        }

        public void Dispose()
        {
            if (Ptr != IntPtr.Zero) { Marshal.FreeHGlobal(Ptr); Ptr = IntPtr.Zero; }
            // Keeps the delegate reachable until its structure has been freed.
            GC.KeepAlive(_reader); _reader = null;
        }
    }
}
