/*
 * Declares the parts of the native PDFium API the program calls, as P/Invoke methods on
 * pdfium.dll, together with the structs and callback delegates whose memory layouts those calls
 * expect. EnsureReady has to run before the first native call: it puts the DLL next to the
 * executable if it is missing and starts the library once per process, and Shutdown ends it again.
 * Callers take the one Lock around each group of native calls, as ImagePdf.Make does around every
 * step, and ImagePdf.AddPage relies on its caller already holding it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Pidief
{
    /// <summary>
    /// PDFium 호출 선언 — 이 프로그램이 쓰는 것만.
    /// PDFium은 스레드에 안전하지 않으므로 모든 호출은 Lock 안에서 한다.
    /// </summary>
    internal static class Pdfium
    {
        /// <summary>
        /// The same name is the DllImport target and the manifest resource name EnsureReady reads,
        /// so the embedded resource must carry exactly this name. The runtime loads the library on
        /// the first call to any extern method here, which is why the file has to be in place by
        /// then.
        /// </summary>
        private const string Dll = "pdfium.dll";

        /// <summary>모든 PDFium 호출을 묶는 하나의 잠금.</summary>
        public static readonly object Lock = new object();
        /// <summary>
        /// Read and written only inside Lock; it turns false again after Shutdown, so a later
        /// EnsureReady starts the library anew.
        /// </summary>
        private static bool _ready;

        /// <summary>
        /// Annotation subtype numbers as PDFium numbers them, for FPDFPage_CreateAnnot and for
        /// comparing what FPDFAnnot_GetSubtype returns.
        /// </summary>
        public const int FPDF_ANNOT_HIGHLIGHT = 9;
        public const int FPDF_ANNOT_UNDERLINE = 10;
        public const int FPDF_ANNOT_STRIKEOUT = 12;
        public const int FPDF_ANNOT_INK = 15;
        /// <summary>
        /// The PDF annotation Print flag bit, passed to FPDFAnnot_SetFlags so that a mark also
        /// shows when the page is printed.
        /// </summary>
        public const int FPDF_ANNOT_FLAG_PRINT = 4;

        /// <summary>
        /// 휴대용은 exe 하나라서 처음 켤 때(지워졌으면 다시) 품은 pdfium.dll을 옆에 꺼내 놓고,
        /// 프로세스마다 한 번 라이브러리를 시작한다.
        /// </summary>
        public static void EnsureReady()
        {
            // The check, the extraction and the init share the lock, so two threads calling at
            // once neither copy the file twice nor start the library twice.
            lock (Lock)
            {
                if (_ready) return;
                // AppContext.BaseDirectory is the folder of the running program, one of the places
                // the runtime searches for DllImport libraries.
                string dll = Path.Combine(AppContext.BaseDirectory, Dll);
                // An existing file is never overwritten; the updater may have put a newer one there.
                if (!File.Exists(dll))
                {
                    using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream(Dll))
                    {
                        // Without the embedded resource nothing is written and the library has to
                        // be found some other way; if it is found nowhere, the first native call
                        // throws DllNotFoundException.
                        if (res != null)
                        {
                            // The copy goes to a randomly named temporary file that is renamed
                            // only when complete, so a copy cut short never sits under the real
                            // name for the loader to pick up; CreateNew makes the open fail rather
                            // than write into a file that already exists.
                            string tmp = dll + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write)) res.CopyTo(fs);
                            File.Move(tmp, dll);
                        }
                    }
                }
                // This is the first native call, so it is where the runtime actually loads
                // pdfium.dll.
                FPDF_InitLibrary();
                // Set only after InitLibrary returns; if loading or init throws, the flag stays
                // false and the next call tries again.
                _ready = true;
            }
        }

        /// <summary>주 창이 닫힐 때 — 시작한 라이브러리를 끝낸다.</summary>
        public static void Shutdown()
        {
            lock (Lock)
            {
                // Calling Shutdown before EnsureReady, or calling it twice, does nothing.
                if (!_ready) return;
                FPDF_DestroyLibrary();
                _ready = false;
            }
        }

        // ---- 구조체 · 콜백 ----

        [StructLayout(LayoutKind.Sequential)]
        public struct FS_POINTF { public float X, Y; }

        /// <summary>
        /// Fields run left, top, right, bottom in page points with y growing upward, matching the
        /// native struct; FPDFPage_GetMediaBox and the other box calls instead use separate values
        /// in the order left, bottom, right, top.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FS_RECTF { public float Left, Top, Right, Bottom; }

        /// <summary>
        /// The four corner points of a quadrilateral as eight floats in a row; markup annotations
        /// such as highlights keep a list of these as their attachment points.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FS_QUADPOINTSF { public float X1, Y1, X2, Y2, X3, Y3, X4, Y4; }

        /// <summary>FPDF_FILEACCESS</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FpdfFileAccess
        {
            /// <summary>
            /// Total length in bytes of the data PDFium may read through this block; being a uint,
            /// it limits this access path to data under 4 GiB.
            /// </summary>
            public uint FileLen;
            /// <summary>
            /// Has to point to a function with GetBlockDelegate's shape; when it comes from a
            /// managed delegate, that delegate must stay referenced for as long as PDFium may call
            /// it, or the garbage collector can reclaim it.
            /// </summary>
            public IntPtr GetBlock;
            /// <summary>
            /// Handed back unchanged as the first argument of each GetBlock call, so the callback
            /// can find its own data.
            /// </summary>
            public IntPtr Param;
        }

        /// <summary>FPDF_FILEWRITE</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FpdfFileWrite
        {
            public int Version;
            /// <summary>
            /// WriteBlock receives a pointer to this very struct as self, so a caller can place its
            /// own state right after these two fields and reach it from the callback.
            /// </summary>
            public IntPtr WriteBlock;
        }

        /// <summary>
        /// Asked to copy size bytes starting at position into buffer; returning nonzero means
        /// success and zero makes PDFium treat the read as failed. Cdecl matches how pdfium.dll
        /// calls back.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GetBlockDelegate(IntPtr param, uint position, IntPtr buffer, uint size);

        /// <summary>
        /// Receives the saved file chunk by chunk in order; data is valid only during the call, so
        /// it must be copied out before returning, and nonzero tells PDFium the chunk was taken.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int WriteBlockDelegate(IntPtr self, IntPtr data, uint size);

        // ---- 라이브러리 · 문서 ----

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_InitLibrary();
        /// <summary>
        /// Private like InitLibrary, so only Shutdown can end the library and _ready stays in step
        /// with it.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_DestroyLibrary();
        /// <summary>
        /// After a load call returns a null handle, this tells why, for example a missing or wrong
        /// password as opposed to a damaged or non-PDF file.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FPDF_GetLastError();
        /// <summary>
        /// Reads the document through an FpdfFileAccess block instead of a path; the password is
        /// sent as UTF-8 and null means none. The access block and its data must outlive the
        /// document handle, because pages are read on demand.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDF_LoadCustomDocument(IntPtr fileAccess, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);
        /// <summary>
        /// Opens from a memory buffer with a 64-bit length; PDFium keeps reading from this buffer
        /// while the document is open, so it must stay pinned and unchanged until
        /// FPDF_CloseDocument.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);
        /// <summary>
        /// Returns an empty document with no pages; ImagePdf.Make fills it page by page with
        /// AddPage and then writes it out.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDF_CreateNewDocument();
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDF_GetPageCount(IntPtr document);
        /// <summary>
        /// Reads a page size in points without loading the page and returns zero for an index
        /// outside the document.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int index, out double width, out double height);
        /// <summary>
        /// Streams the whole document through an FpdfFileWrite block; flags select the saving mode.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDF_SaveAsCopy(IntPtr document, IntPtr fileWrite, uint flags);
        /// <summary>
        /// Copies the pages listed in pageIndices, in that order, from srcDoc into destDoc,
        /// inserting them at position index; both documents must be open, and nonzero means
        /// success.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDF_ImportPagesByIndex(IntPtr destDoc, IntPtr srcDoc, int[] pageIndices, uint length, int index);
        /// <summary>
        /// Wraps a source page as a form XObject in destDoc; FPDF_NewFormObjectFromXObject turns it
        /// into a page object that can be scaled, moved and inserted, after which the XObject
        /// handle is released with FPDF_CloseXObject.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDF_NewXObjectFromPage(IntPtr destDoc, IntPtr srcDoc, int srcPageIndex);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_CloseXObject(IntPtr xobject);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDF_NewFormObjectFromXObject(IntPtr xobject);

        // ---- 쪽 ----

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_ClosePage(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern float FPDF_GetPageHeightF(IntPtr page);
        /// <summary>
        /// Converts a pixel in a render area of sizeX by sizeY placed at startX, startY, with
        /// rotate in quarter turns from 0 to 3, into page points; FPDF_PageToDevice goes the other
        /// way. Both must use the same area and rotation the page was drawn with.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDF_DeviceToPage(IntPtr page, int startX, int startY, int sizeX, int sizeY,
            int rotate, int deviceX, int deviceY, out double pageX, out double pageY);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDF_PageToDevice(IntPtr page, int startX, int startY, int sizeX, int sizeY,
            int rotate, double pageX, double pageY, out int deviceX, out int deviceY);
        /// <summary>
        /// Draws the page into a bitmap from FPDFBitmap_Create; the area and rotation mean the same
        /// as in the conversions above, and flags select drawing options such as including
        /// annotations.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY,
            int sizeX, int sizeY, int rotate, int flags);
        /// <summary>
        /// Inserts a blank page of the given size in points at index, moving later pages back; it
        /// holds no content until objects are inserted and FPDFPage_GenerateContent runs.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFPage_New(IntPtr document, int index, double width, double height);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPage_GetRotation(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFPage_SetRotation(IntPtr page, int rotate);
        /// <summary>
        /// The out values come left, bottom, right, top, unlike FS_RECTF; zero is returned when the
        /// page has no such box of its own.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPage_GetMediaBox(IntPtr page, out float left, out float bottom, out float right, out float top);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPage_GetCropBox(IntPtr page, out float left, out float bottom, out float right, out float top);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFPage_SetMediaBox(IntPtr page, float left, float bottom, float right, float top);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFPage_SetCropBox(IntPtr page, float left, float bottom, float right, float top);
        /// <summary>
        /// Writes the page's object list back into its content stream; without it, inserted or
        /// changed objects are lost on save, which is why AddPage calls it last.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPage_GenerateContent(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPage_CountObjects(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
        /// <summary>
        /// Once inserted, the object belongs to the page and is freed with it, so the caller must
        /// not free it separately.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPage_InsertObject(IntPtr page, IntPtr pageObject);

        // ---- 쪽 객체 · 그림 ----

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPageObj_GetType(IntPtr pageObject);
        /// <summary>
        /// Bounds in page points, in the order left, bottom, right, top, after the object's matrix
        /// is applied; the AddPage test uses this to see the image span the whole page.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPageObj_GetBounds(IntPtr pageObject, out float left, out float bottom, out float right, out float top);
        /// <summary>
        /// Multiplies the object's current matrix by the affine matrix a b c d e f, where a and d
        /// scale, b and c shear or rotate, and e and f move.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFPageObj_Transform(IntPtr pageObject, double a, double b, double c, double d, double e, double f);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPageObj_GetStrokeColor(IntPtr pageObject, out uint r, out uint g, out uint b, out uint a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFPageObj_NewImageObj(IntPtr document);
        /// <summary>
        /// Loads JPEG bytes through an FpdfFileAccess block and embeds them as they are; pages
        /// lists the pages whose cached content should be reset, and count is how many.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFImageObj_LoadJpegFileInline(IntPtr[] pages, int count, IntPtr imageObject, IntPtr fileAccess);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFImageObj_SetBitmap(IntPtr[] pages, int count, IntPtr imageObject, IntPtr bitmap);
        /// <summary>
        /// Sets the image's matrix outright instead of multiplying; an image is drawn into the unit
        /// square, so a and d become its width and height in points, which is how AddPage stretches
        /// it over widthPt by heightPt.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFImageObj_SetMatrix(IntPtr imageObject, double a, double b, double c, double d, double e, double f);
        /// <summary>
        /// Returns the stored pixels without the object's matrix or masks, whereas
        /// FPDFImageObj_GetRenderedBitmap draws the image as it looks on the page; both bitmaps
        /// must be freed by the caller with FPDFBitmap_Destroy.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFImageObj_GetBitmap(IntPtr imageObject);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr document, IntPtr page, IntPtr imageObject);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFImageObj_GetImagePixelSize(IntPtr imageObject, out uint width, out uint height);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFImageObj_GetImageFilterCount(IntPtr imageObject);
        /// <summary>
        /// Returns the filter name's length in bytes including its terminator, so a first call with
        /// a zero buffer tells how much to allocate.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FPDFImageObj_GetImageFilter(IntPtr imageObject, int index, IntPtr buffer, uint length);

        // ---- 비트맵 ----

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        /// <summary>
        /// The rectangle is in pixels and color is packed as 0xAARRGGBB.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFBitmap_GetWidth(IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFBitmap_GetHeight(IntPtr bitmap);
        /// <summary>
        /// Bytes per row, which can exceed width times bytes per pixel, so rows must be stepped by
        /// this value when the buffer is copied.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFBitmap_GetFormat(IntPtr bitmap);

        // ---- 글자 ----

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFText_ClosePage(IntPtr textPage);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFText_CountChars(IntPtr textPage);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FPDFText_GetUnicode(IntPtr textPage, int index);
        /// <summary>
        /// Writes count characters from start as UTF-16 into result followed by a terminating zero,
        /// so the buffer needs room for count plus one 16-bit units; the return value includes the
        /// terminator.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFText_GetText(IntPtr textPage, int start, int count, IntPtr result);
        /// <summary>
        /// Returns the index of the character at page point x, y within the given tolerances, or -1
        /// when there is none, as the test on an empty corner of the page expects.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFText_GetCharIndexAtPos(IntPtr textPage, double x, double y, double xTolerance, double yTolerance);
        /// <summary>
        /// Counts the rectangles covering count characters from start; FPDFText_GetRect then reads
        /// them by index and depends on this call having run first.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFText_CountRects(IntPtr textPage, int start, int count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFText_GetRect(IntPtr textPage, int index, out double left, out double top, out double right, out double bottom);
        /// <summary>
        /// FPDFText_FindNext moves to each match in turn, FPDFText_GetSchResultIndex and
        /// FPDFText_GetSchCount give its first character and length, and the handle must be
        /// released with FPDFText_FindClose.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFText_FindStart(IntPtr textPage, [MarshalAs(UnmanagedType.LPWStr)] string findWhat, uint flags, int startIndex);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFText_FindNext(IntPtr search);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFText_GetSchResultIndex(IntPtr search);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFText_GetSchCount(IntPtr search);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFText_FindClose(IntPtr search);

        // ---- 주석 ----

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPage_GetAnnotCount(IntPtr page);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFPage_CloseAnnot(IntPtr annot);
        /// <summary>
        /// Removing an annotation shifts the indices of all later ones down by one, so removals by
        /// index have to account for that.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFPage_RemoveAnnot(IntPtr page, int index);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_GetSubtype(IntPtr annot);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_SetColor(IntPtr annot, int type, uint r, uint g, uint b, uint a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_GetColor(IntPtr annot, int type, out uint r, out uint g, out uint b, out uint a);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_SetFlags(IntPtr annot, int flags);
        /// <summary>
        /// The rectangle is in page points and bounds the annotation on the page.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_SetRect(IntPtr annot, ref FS_RECTF rect);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_GetRect(IntPtr annot, out FS_RECTF rect);
        /// <summary>
        /// For ink strokes the border width is the line thickness; the test's ink annotation
        /// carries /Border [0 0 3] and is read back as width 3.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_SetBorder(IntPtr annot, float horizontalRadius, float verticalRadius, float borderWidth);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_GetBorder(IntPtr annot, out float horizontalRadius, out float verticalRadius, out float borderWidth);
        /// <summary>
        /// The key is a one-byte ASCII name such as NM or Contents, while the value is passed as
        /// UTF-16.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_SetStringValue(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key,
            [MarshalAs(UnmanagedType.LPWStr)] string value);
        /// <summary>
        /// Writes the value as UTF-16 with a terminator, with length counted in bytes, and returns
        /// the byte size needed, so a first call with a zero buffer gives the size to allocate.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FPDFAnnot_GetStringValue(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key, IntPtr buffer, uint length);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_GetNumberValue(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key, out float value);
        /// <summary>
        /// Appends one stroke of count points and returns its index, or -1 on failure.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_AddInkStroke(IntPtr annot, FS_POINTF[] points, UIntPtr count);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FPDFAnnot_GetInkListCount(IntPtr annot);
        /// <summary>
        /// Returns the number of points in stroke index; a buffer too small gets nothing copied, so
        /// the count is asked first with a zero length.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FPDFAnnot_GetInkListPath(IntPtr annot, uint index, [Out] FS_POINTF[] buffer, uint length);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_AppendAttachmentPoints(IntPtr annot, ref FS_QUADPOINTSF quad);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr FPDFAnnot_CountAttachmentPoints(IntPtr annot);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_GetAttachmentPoints(IntPtr annot, UIntPtr index, out FS_QUADPOINTSF quad);
        /// <summary>
        /// The annotation takes ownership of the appended page object, as a page does with
        /// FPDFPage_InsertObject.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_AppendObject(IntPtr annot, IntPtr pageObject);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFAnnot_GetObjectCount(IntPtr annot);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFAnnot_GetObject(IntPtr annot, int index);
    }
}
