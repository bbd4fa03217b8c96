/*
 * Holds small data types (colors, display mode values, directory entries, users, panic details)
 * and a software drawing surface backed by a 32-bit ARGB System.Drawing bitmap. Colors travel as
 * packed 0xRRGGBB uints, and every MiOSGraphics drawing call unpacks them with MiOSColor.FromUint
 * and ToDrawing before calling GDI+. MiOSGraphics creates one Graphics, font, brush and pen in its
 * constructor and keeps them. Its methods change the shared brush and pen colors on each call, so
 * calls on one instance must not run at the same time. Callers read the finished frame through
 * GetBitmap.
 */
using System;
using System.Drawing;

namespace MiOS_Subsystem5
{
    // =========================================================================
    // COLOR STRUCT
    // =========================================================================
    public struct MiOSColor
    {
        public byte R;
        public byte G;
        public byte B;

        public MiOSColor(byte r, byte g, byte b)
        {
            R = r; G = g; B = b;
        }

        // Convert to .NET Drawing Color (for Windows host)
        public System.Drawing.Color ToDrawing()
        {
            // The three-argument FromArgb sets alpha to 255, so every converted color is fully
            // opaque.
            return System.Drawing.Color.FromArgb(R, G, B);
        }

        // Predefined colors
        public static MiOSColor Black => new MiOSColor(0, 0, 0);
        public static MiOSColor White => new MiOSColor(255, 255, 255);
        public static MiOSColor Red => new MiOSColor(255, 0, 0);
        public static MiOSColor Blue => new MiOSColor(0, 0, 255);
        public static MiOSColor Green => new MiOSColor(0, 255, 0);

        // From RGB bytes
        public static MiOSColor FromRgb(byte r, byte g, byte b)
        {
            return new MiOSColor(r, g, b);
        }

        // To uint (for legacy hex compatibility)
        public uint ToUint()
        {
            // Packs the channels into 0x00RRGGBB, for example R=255, G=128, B=0 gives 0xFF8000;
            // alpha is not stored.
            return ((uint)R << 16) | ((uint)G << 8) | B;
        }

        // From uint (legacy compatibility)
        public static MiOSColor FromUint(uint color)
        {
            // Reverses ToUint and ignores the top byte, so 0xAA112233 yields R=0x11, G=0x22,
            // B=0x33.
            return new MiOSColor(
                (byte)((color >> 16) & 0xFF),
                (byte)((color >> 8) & 0xFF),
                (byte)(color & 0xFF)
            );
        }
    }

    // =========================================================================
    // VESA INFO CLASS
    // =========================================================================
    public class VesaInfo
    {
        public int Addr   { get; set; }
        public int Width  { get; set; }
        public int Height { get; set; }
        public int Pitch  { get; set; }
        public int Bpp    { get; set; }
    }

    // =========================================================================
    // FILE ENTRY CLASS
    // =========================================================================
    public class FileEntry
    {
        public string Name  { get; set; }
        public bool   IsDir { get; set; }
        public uint   Size  { get; set; }
    }

    // =========================================================================
    // USER CLASS
    // =========================================================================
    public class User
    {
        public uint   Id       { get; set; }
        public string Name     { get; set; }
        public bool   IsTemp   { get; set; }
        public bool   IsActive { get; set; }
    }

    // =========================================================================
    // PANIC INFO STRUCT
    // =========================================================================
    public struct PanicInfo
    {
        public uint   ErrorCode;
        public string Res;
        public string Shell;

        /// <summary>
        /// Stores the three values as given, with no checks on the code or the strings.
        /// </summary>
        public PanicInfo(uint code, string res, string shell)
        {
            ErrorCode = code;
            Res       = res;
            Shell     = shell;
        }
    }

    // =========================================================================
    // GRAPHICS CONTEXT (Software Rendering - Optimized)
    // =========================================================================
    public class MiOSGraphics
    {
        private System.Drawing.Bitmap _bitmap;
        private System.Drawing.Graphics _gfx;
        private System.Drawing.Font _font;
        private System.Drawing.SolidBrush _brush;
        private System.Drawing.Pen _pen;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Pitch { get; private set; }

        public MiOSGraphics(int width, int height, int pitch = 0)
        {
            Width = width;
            Height = height;
            // Defaults to four bytes per pixel for the 32bpp format, for example width 640 gives
            // 2560; no drawing method here reads Pitch.
            Pitch = pitch > 0 ? pitch : width * 4;

            // Create bitmap with explicit format
            _bitmap = new System.Drawing.Bitmap(width, height, 
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            
            // Draws go through _gfx onto _bitmap, so each Graphics call changes the image that
            // GetBitmap returns.
            _gfx = System.Drawing.Graphics.FromImage(_bitmap);
            
            // Optimize rendering
            _gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            _gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            _gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            _gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;
            _gfx.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

            // Reusable GDI objects
            _font = new System.Drawing.Font("Consolas", 12, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            _brush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            _pen = new System.Drawing.Pen(System.Drawing.Color.White, 1);
        }

        public System.Drawing.Bitmap GetBitmap()
        {
            // Returns the live bitmap, so later drawing calls keep changing what the caller holds.
            return _bitmap;
        }

        public void Clear(uint color)
        {
            // Fills the whole bitmap with an opaque color, because ToDrawing always sets alpha to
            // 255.
            System.Drawing.Color c = MiOSColor.FromUint(color).ToDrawing();
            _gfx.Clear(c);
        }

        public void PutPixel(int x, int y, uint color)
        {
            // Bounds check
            if (x < 0 || x >= Width || y < 0 || y >= Height) return;

            System.Drawing.Color c = MiOSColor.FromUint(color).ToDrawing();
            _bitmap.SetPixel(x, y, c);
        }

        public void FillRect(int x, int y, int w, int h, uint color)
        {
            // A zero or negative size draws nothing.
            if (w <= 0 || h <= 0) return;
            
            System.Drawing.Color c = MiOSColor.FromUint(color).ToDrawing();
            // Recolors the shared brush; DrawText sets the color again before each use.
            _brush.Color = c;
            _gfx.FillRectangle(_brush, x, y, w, h);
        }

        public void DrawRectBorder(int x, int y, int w, int h, uint color)
        {
            System.Drawing.Color c = MiOSColor.FromUint(color).ToDrawing();
            _pen.Color = c;
            // DrawRectangle with a one-pixel pen covers width+1 columns, so one is subtracted:
            // x=10, w=5 outlines columns 10 through 14.
            _gfx.DrawRectangle(_pen, x, y, w - 1, h - 1);
        }

        public void DrawText(int x, int y, string text, uint color, uint bgColor)
        {
            if (string.IsNullOrEmpty(text)) return;
            
            System.Drawing.Color fg = MiOSColor.FromUint(color).ToDrawing();
            System.Drawing.Color bg = MiOSColor.FromUint(bgColor).ToDrawing();

            // Because bg is always opaque, this test only skips the box when bgColor is 0x000000;
            // black backgrounds leave the existing pixels under the text.
            if (bg.ToArgb() != System.Drawing.Color.Transparent.ToArgb() && bg.ToArgb() != System.Drawing.Color.Black.ToArgb())
            {
                // The box is sized from the character count, for example "abc" gives a 24 by 16
                // box at x, y.
                int w = text.Length * 8;
                int h = 16;
                _brush.Color = bg;
                _gfx.FillRectangle(_brush, x, y, w, h);
            }

            // The background fill also uses _brush, so the text color has to be set after it.
            _brush.Color = fg;
            _gfx.DrawString(text, _font, _brush, x, y);
        }

        /// <summary>
        /// Draws text over whatever pixels are already there, with no background box.
        /// </summary>
        public void DrawText(int x, int y, string text, uint color)
        {
            if (string.IsNullOrEmpty(text)) return;
            _brush.Color = MiOSColor.FromUint(color).ToDrawing();
            _gfx.DrawString(text, _font, _brush, x, y);
        }

        public void Flush()
        {
            // No-op for software rendering (bitmap is already updated)
        }
    }
}
