/*
 * Turns files into pictures. ShellIcon asks the shell's image factory, through a COM interface,
 * for an icon or thumbnail and converts the returned GDI bitmap into a managed Image; Fallback
 * gives the file's associated icon instead. SaveCover and SaveResized write JPEG copies of an
 * image file. SaveResized works out a size that keeps the aspect ratio and hands it to SaveCover.
 * Failures come back as null or false rather than as exceptions.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace DeskTiles
{
    internal static partial class Program
    {
        /// <summary>
        /// Only GetImage is declared, and it is marked PreserveSig, so its HRESULT comes back as an
        /// int that the caller checks instead of an exception.
        /// </summary>
        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItemImageFactory { [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr hbm); }
        /// <summary>
        /// Two ints, width then height, matching the native layout that GetImage takes by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct SIZE { public int cx, cy; }

        // the shell's icon (SIIGBF_ICONONLY) or thumbnail for a path; null when the shell gives none
        static Image ShellIcon(string path, int size, bool thumb)
        {
            if (!Exists(path)) return null;
            try
            {
                IShellItemImageFactory f;
                // The import is declared with PreserveSig = false, so a failing HRESULT throws
                // here and the catch below turns it into null.
                SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out f);
                IntPtr hb;
                // A nonzero HRESULT and a zero handle both mean there is no picture. The thumb
                // argument picks flag 0, otherwise the icon-only flag.
                if (f.GetImage(new SIZE { cx = size, cy = size }, thumb ? 0 : 4, out hb) != 0 || hb == IntPtr.Zero) return null;
                // FromHbitmap copies the pixels into a GDI+ bitmap, so the native handle is
                // deleted in finally whether or not the conversion succeeds.
                try { return Image.FromHbitmap(hb); } finally { DeleteObject(hb); }
            }
            catch { return null; }
        }

        static Image Fallback(string path)
        {
            // Only existing files get an icon here; folders, missing paths and any exception from
            // extraction give null.
            try { if (File.Exists(path)) using (Icon ic = Icon.ExtractAssociatedIcon(path)) return ic == null ? null : ic.ToBitmap(); }
            catch { }
            return null;
        }

        // the picture scaled to cover w x h, centre-cropped, as JPEG
        static bool SaveCover(string src, string dest, int w, int h)
        {
            try
            {
                using (Image im = Image.FromFile(src))
                using (Bitmap bm = new Bitmap(w, h))
                {
                    using (Graphics g = Graphics.FromImage(bm))
                    {
                        // Max takes the larger scale so that both sides cover the target. For
                        // example, w=200, h=100 and a 400x400 image give k=max(0.5, 0.25)=0.5 and
                        // a 200x200 draw at (0,-50), which crops 50 rows at the top and 50 at the
                        // bottom.
                        double k = Math.Max((double)w / im.Width, (double)h / im.Height);
                        // Ceiling rounds up so that truncation never leaves an undrawn one-pixel
                        // strip at the right or bottom edge.
                        int sw = (int)Math.Ceiling(im.Width * k), sh = (int)Math.Ceiling(im.Height * k);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(im, (w - sw) / 2, (h - sh) / 2, sw, sh);
                    }
                    bm.Save(dest, ImageFormat.Jpeg);
                }
                return true;
            }
            catch { return false; }
        }

        // the picture with its longer side at most max (never enlarged), as JPEG
        static bool SaveResized(string src, string dest, int max)
        {
            Size s;
            // Only the size is read here, and the file is closed again before SaveCover reopens
            // it.
            try { using (Image im = Image.FromFile(src)) s = im.Size; } catch { return false; }
            // For a 4000x3000 picture with max=1000, k=0.25 and the target is 1000x750. Because
            // the target keeps the picture's ratio, SaveCover's own scale is the same and nothing
            // is cropped beyond rounding.
            double k = Math.Min(1, (double)max / Math.Max(s.Width, s.Height));
            // Max(1, …) stops a very thin picture from rounding to a zero side, which Bitmap would
            // reject.
            return SaveCover(src, dest, Math.Max(1, (int)Math.Round(s.Width * k)), Math.Max(1, (int)Math.Round(s.Height * k)));
        }
    }
}
