/*
 * Draws Hellschreiber columns into an integer pixel buffer and copies it to a WPF bitmap on Flush,
 * only when something changed since the last copy. AddColumn paints 14 intensity values per
 * column, wrapping to the next line when the current one is full; on the last line NewLine scrolls
 * the buffer up by one line. Fits lets the caller decide whether a resized area can keep this tape
 * or needs a new one.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RttyStation.App
{
    /// <summary>Nastro Hellschreiber: una colonna e' larga 3 pixel, alta 14 segmenti di 2 pixel
    /// ognuno, ripetuta due volte; a fine riga si va a capo e, arrivati all'ultima riga, la
    /// bitmap scorre verso l'alto.</summary>
    public sealed class HellTape
    {
        /// <summary>
        /// 14 rows of 2 pixels, drawn twice, give 56 pixels of tape; with the 8-pixel gap each line
        /// occupies 64 pixels.
        /// </summary>
        private const int TapeHeight = 14 * RowHeight * Copies;
        public static readonly int LineHeight = TapeHeight + Gap;
        private const int ColumnWidth = 3;
        private const int RowHeight = 2;
        private const int Copies = 2;
        private const int Gap = 8;

        private readonly int _width;
        private readonly int _height;
        private readonly int _lines;
        private readonly int _columnsPerLine;
        private readonly int[] _pixels;
        private readonly int _background;

        private int _column;
        private int _line;
        private readonly int[] _palette = new int[256];
        private bool _dirty = true;

        public HellTape(int width, int lines)
        {
            // Width is rounded down to a multiple of the 3-pixel column and kept at least 300, so
            // 1000 becomes 999, giving 333 columns per line.
            _width = Math.Max(300, width / ColumnWidth * ColumnWidth);
            _lines = Math.Max(1, lines);
            _height = LineHeight * _lines;
            _columnsPerLine = _width / ColumnWidth;
            _pixels = new int[_width * _height];
            Bitmap = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Bgr32, null);

            _background = Rgb(11, 16, 24);
            // Intensity 0 maps exactly to the background colour and 255 to a near-white, each
            // channel interpolated linearly between them.
            for (int i = 0; i < 256; i++)
            {
                double t = i / 255.0;
                _palette[i] = Rgb(Mix(11, 242, t), Mix(16, 246, t), Mix(24, 255, t));
            }
            Clear();
        }

        public WriteableBitmap Bitmap { get; }

        /// <summary>
        /// Derives width and line count as the constructor does: widths within 24 pixels and the
        /// same whole number of 64-pixel lines count as a fit, so a 200-pixel height gives 3 lines.
        /// </summary>
        public bool Fits(double width, double height)
        {
            return Math.Abs(_width - Math.Max(300, (int)width / ColumnWidth * ColumnWidth)) < 24
                   && _lines == Math.Max(1, (int)(height / LineHeight));
        }

        public void Clear()
        {
            Array.Fill(_pixels, _background);
            _column = 0;
            _line = 0;
            _dirty = true;
            Flush();
        }

        /// <summary>14 valori tra 0 e 255; i valori bassi sono lo sfondo.</summary>
        public void AddColumn(byte[] column)
        {
            // Wrapping happens before drawing, so a full line stays in place until the next column
            // arrives.
            if (_column >= _columnsPerLine)
            {
                NewLine();
            }
            int offsetX = _column * ColumnWidth;
            int lineTop = _line * LineHeight;
            for (int copy = 0; copy < Copies; copy++)
            {
                int copyTop = lineTop + copy * (14 * RowHeight);
                for (int row = 0; row < 14; row++)
                {
                    int color = _palette[column[row]];
                    // Row 0 is drawn at the bottom of each copy and row 13 at the top; the second
                    // copy sits 28 pixels below the first. The array must hold at least 14 values.
                    int top = copyTop + (13 - row) * RowHeight;
                    for (int dy = 0; dy < RowHeight; dy++)
                    {
                        int offset = (top + dy) * _width + offsetX;
                        for (int dx = 0; dx < ColumnWidth; dx++)
                        {
                            _pixels[offset + dx] = color;
                        }
                    }
                }
            }
            _column++;
            _dirty = true;
        }

        public void NewLine()
        {
            _column = 0;
            // Lines fill top to bottom first; on the last line the buffer shifts up one line
            // height and the bottom line is cleared, so the cursor stays on the last line.
            if (_line < _lines - 1)
            {
                _line++;
                return;
            }
            Array.Copy(_pixels, LineHeight * _width, _pixels, 0,
                        (_height - LineHeight) * _width);
            Array.Fill(_pixels, _background, (_height - LineHeight) * _width, LineHeight * _width);
            _dirty = true;
        }

        public void Flush()
        {
            if (!_dirty)
            {
                return;
            }
            // The whole buffer is rewritten each time, with a stride of 4 bytes per Bgr32 pixel.
            Bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, _width, _height), _pixels,
                                _width * 4, 0);
            _dirty = false;
        }

        private static int Mix(int a, int b, double t)
        {
            return (int)Math.Round(a + (b - a) * t);
        }

        /// <summary>
        /// Packs channels as 0x00RRGGBB, which Bgr32 reads in memory as blue, green, red and an
        /// unused byte on little-endian hardware.
        /// </summary>
        private static int Rgb(int r, int g, int b) => (r << 16) | (g << 8) | b;
    }
}
