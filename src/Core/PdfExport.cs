/*
 * Writes a multi-page PDF 1.4 by hand. Each document is rendered to a bitmap, and its pixels
 * become a zlib stream drawn over the whole 240×140 mm page. Write emits the catalog and page-tree
 * objects first, then the image, content and page objects for each document, recording each
 * object's byte offset as it goes. Those offsets feed the cross-reference table and trailer
 * written at the end, so every object must pass through the same FileStream whose Position is
 * read. CompressImage and Adler32 together build the zlib wrapper that /FlateDecode expects around
 * the raw deflate data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace PiaojuPrint.Core
{
    /// <summary>
    /// 轻量 PDF 导出 —— 不依赖任何第三方库：把每张单据渲染为位图，
    /// 以 /FlateDecode 压缩的 24-bit RGB 图像作为 XObject 嵌入页面，每张单据一页。
    /// </summary>
    public static class PdfExport
    {
        /// <summary>导出页面的纸张尺寸（毫米）：240×140 横排。</summary>
        public const double PageWMm = 240.0;
        public const double PageHMm = 140.0;

        /// <summary>
        /// 把每张单据栅格化后写成一个 PDF。layoutOf 给出该单据使用的版式；dpi 默认 300。
        /// </summary>
        public static string Write(string file, IList<DocData> docs, Func<DocData, object> layoutOf, double dpi = 300.0)
        {
            // Both checks run before the file is opened, so a null or empty list leaves nothing on
            // disk.
            if (docs == null) throw new ArgumentNullException("docs");
            if (docs.Count == 0) throw new InvalidOperationException("没有可导出的单据。");

            // For a bare file name the directory part is empty and nothing is created; otherwise
            // missing parent folders are made first.
            string dir = Path.GetDirectoryName(file);
            if (!String.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Page size in PDF points: 240 mm → 680.315 pt and 140 mm → 396.8504 pt, used both for
            // the MediaBox and to scale the image.
            double wPt = Units.MmToPt(PageWMm), hPt = Units.MmToPt(PageHMm);

            // FileMode.Create truncates an existing file. The writer shares this stream, so
            // fs.Position gives the byte count written so far, which is what the offsets record.
            using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter w = new BinaryWriter(fs, Encoding.ASCII))
            {
                // Maps each object number to the byte offset where its "N 0 obj" header starts; it
                // is filled in whatever order the objects are written.
                Dictionary<int, long> offsets = new Dictionary<int, long>();
                Encoding ascii = Encoding.ASCII;

                // PDF 头（含二进制注释，使部分工具按二进制读取）
                w.Write(ascii.GetBytes("%PDF-1.4\n"));
                w.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });

                // Example: 2 documents give 8 objects, with pages 3 and 6, images 4 and 7, and
                // content streams 5 and 8.
                int totalObjs = 2 + docs.Count * 3; // Catalog + Pages + 每页 3 个对象
                                                    // 对象编号：1=Catalog 2=Pages；每页 3P+3(页面)、3P+4(图像)、3P+5(内容流)。

                offsets[1] = fs.Position;
                WriteObj(w, 1, "<< /Type /Catalog /Pages 2 0 R >>");

                // Pages 对象
                StringBuilder kids = new StringBuilder();
                // Kids lists only the page objects 3, 6, 9, …; one document yields "[3 0 R]".
                for (int i = 0; i < docs.Count; i++)
                    kids.Append((3 + i * 3)).Append(" 0 R ");
                offsets[2] = fs.Position;
                WriteObj(w, 2, "<< /Type /Pages /Kids [" + kids.ToString().Trim() + "] /Count " + docs.Count + " >>");

                for (int i = 0; i < docs.Count; i++)
                {
                    int pageObj = 3 + i * 3;
                    int imgObj = pageObj + 1;
                    int contObj = pageObj + 2;

                    // 渲染 -> RGB -> Flate -> XObject
                    string content;
                    byte[] imgFlate;
                    // The bitmap lives only while its image object is written and is disposed
                    // before the next document is rendered.
                    using (Bitmap bmp = PageRender.Render(docs[i].Kind, layoutOf(docs[i]), docs[i], dpi))
                    {
                        // Compression comes before the dictionary because /Length must hold the
                        // exact compressed byte count.
                        imgFlate = CompressImage(bmp);
                        // The image XObject takes object number pageObj + 1, and its offset must be
                        // read before its header is written.
                        offsets[imgObj] = fs.Position;
                        WriteObjHeader(w, imgObj);
                        w.Write(ascii.GetBytes(String.Format(CultureInfo.InvariantCulture,
                            "<< /Type /XObject /Subtype /Image /Width {0} /Height {1} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {2} >>\nstream\n",
                            bmp.Width, bmp.Height, imgFlate.Length)));
                        w.Write(imgFlate);
                        w.Write(ascii.GetBytes("\nendstream\nendobj\n"));
                    }

                    // 页面（横 240mm × 高 140mm）按纸面 mm 画一整张位图
                    content = String.Format(CultureInfo.InvariantCulture,
                        "q {0:0.####} 0 0 {1:0.####} 0 0 cm /Im0 Do Q", wPt, hPt);
                    // This stream is not compressed, so it carries no /Filter.
                    byte[] contBytes = ascii.GetBytes(content);
                    // The content stream maps the image's unit square onto the full page: cm
                    // scales by page width and height in points, Do paints /Im0, and q/Q keep that
                    // change local to this drawing.
                    offsets[contObj] = fs.Position;
                    WriteObjHeader(w, contObj);
                    w.Write(ascii.GetBytes("<< /Length " + contBytes.Length + " >>\nstream\n"));
                    w.Write(contBytes);
                    w.Write(ascii.GetBytes("\nendstream\nendobj\n"));

                    // The page object is written after the objects it references, and the xref
                    // offsets make file order irrelevant. Each page's own /Resources binds /Im0 to
                    // its own image, so the name repeats safely across pages.
                    offsets[pageObj] = fs.Position;
                    WriteObj(w, pageObj, String.Format(CultureInfo.InvariantCulture,
                        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.####} {1:0.####}] /Resources << /XObject << /Im0 {2} 0 R >> /ProcSet [/PDF /ImageC] >> /Contents {3} 0 R >>",
                        wPt, hPt, imgObj, contObj));
                }

                // xref
                long xrefStart = fs.Position;
                // The subsection starts at object 0 and has totalObjs + 1 entries. Each entry is
                // exactly 20 bytes: a 10-digit offset, a 5-digit generation, a type letter, and
                // then space and newline.
                w.Write(ascii.GetBytes("xref\n0 " + (totalObjs + 1) + "\n"));
                // Object 0 heads the free list with generation 65535.
                w.Write(ascii.GetBytes("0000000000 65535 f \n"));
                for (int num = 1; num <= totalObjs; num++)
                {
                    long off;
                    // Every number from 1 to totalObjs is set by the code above, so the zero
                    // fallback only guards the lookup.
                    if (!offsets.TryGetValue(num, out off)) off = 0;
                    // Offsets are zero-padded to ten digits, e.g. 15 becomes 0000000015.
                    w.Write(ascii.GetBytes(off.ToString("0000000000") + " 00000 n \n"));
                }

                // trailer
                w.Write(ascii.GetBytes("trailer\n<< /Size " + (totalObjs + 1) + " /Root 1 0 R /Producer (PiaoXiaoYin " + Program.AppVersion + ") >>\nstartxref\n" + xrefStart + "\n%%EOF\n"));
            }

            return file;
        }

        // ------------------------------------------------------------------

        static void WriteObjHeader(BinaryWriter w, int num)
        {
            // Every object uses generation 0, matching the " 0 R" references and the "00000 n"
            // xref entries.
            w.Write(Encoding.ASCII.GetBytes(num.ToString() + " 0 obj\n"));
        }

        static void WriteObj(BinaryWriter w, int num, string body)
        {
            WriteObjHeader(w, num);
            w.Write(Encoding.ASCII.GetBytes(body + "\nendobj\n"));
        }

        /// <summary>把 Bitmap 转为 RGB，并按 /FlateDecode 要求写成 zlib（Deflate + Adler32 校验）。</summary>
        static byte[] CompressImage(Bitmap bmp)
        {
            // rowBytes is a packed RGB row with no padding, the sample layout PDF expects for
            // 8-bit DeviceRGB.
            int w = bmp.Width, h = bmp.Height;
            int rowBytes = w * 3;
            byte[] raw = new byte[rowBytes * h];

            Rectangle rect = new Rectangle(0, 0, w, h);
            // LockBits with Format24bppRgb exposes pixels in blue-green-red byte order, converting
            // from the bitmap's own format if it differs.
            BitmapData bd = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // Stride can exceed w*3 because GDI+ pads rows to 4 bytes. Each row is copied
                // whole and only its first w*3 bytes are read; for example, width 101 gives 303
                // data bytes in a 304-byte stride.
                int stride = bd.Stride;
                byte[] rowBuf = new byte[stride];
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + (long)y * stride), rowBuf, 0, stride);
                    int dst = y * rowBytes;
                    for (int x = 0; x < w; x++)
                    {
                        int s = x * 3;
                        // BGR -> RGB
                        raw[dst++] = rowBuf[s + 2];
                        raw[dst++] = rowBuf[s + 1];
                        raw[dst++] = rowBuf[s];
                    }
                }
            }
            finally { bmp.UnlockBits(bd); }

            // The checksum covers the uncompressed samples, as zlib requires, so it is taken from
            // raw before deflating.
            uint adler = Adler32(raw);

            using (MemoryStream ms = new MemoryStream(rowBytes * h / 3))
            {
                // zlib 头（0x78 0x9C）
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);

                // DeflateStream emits raw deflate with no zlib header or checksum. leaveOpen keeps
                // ms alive, and disposing ds flushes the final block before the trailer bytes are
                // appended.
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true))
                {
                    ds.Write(raw, 0, raw.Length);
                }

                // zlib Adler32（大端）
                ms.WriteByte((byte)(adler >> 24));
                ms.WriteByte((byte)(adler >> 16));
                ms.WriteByte((byte)(adler >> 8));
                ms.WriteByte((byte)adler);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Computes Adler-32: a is 1 plus the byte sum and b is the sum of the running a values,
        /// both modulo 65521. The result packs b in the high 16 bits and a in the low 16. Empty
        /// input returns 1; the single byte 0x01 gives a = 2, b = 2, so 0x00020002.
        /// </summary>
        static uint Adler32(byte[] data)
        {
            const uint MOD = 65521u;
            uint a = 1, b = 0;
            int i = 0, n = data.Length;
            while (i < n)
            {
                // Blocks of at most 5552 bytes are the standard bound that keeps a and b from
                // overflowing uint before the modulo.
                int chunk = Math.Min(5552, n - i);
                for (int j = 0; j < chunk; j++)
                {
                    a += data[i + j];
                    b += a;
                }
                a %= MOD;
                b %= MOD;
                i += chunk;
            }
            return (b << 16) | a;
        }
    }
}
