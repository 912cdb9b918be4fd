/*
 * Turns a zipped skin into frozen WPF sprites and colours. LoadFromFile opens the archive and runs
 * Load, which decodes each sheet once through ReadBitmap and slices fixed rectangles from it with
 * Cut, filling the sprite properties and the digit, glyph, volume and balance tables. viscolor.txt
 * and the [Text] section of pledit.txt then replace the default visualizer and playlist colours. A
 * sheet that is absent or too small costs only its own sprites, while a missing main.bmp or a
 * damaged archive leaves IsLoaded false. Callers read sprites directly or through the Get methods,
 * which map a character or a 0..1 value onto the tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PandAmp.Skins
{
    public sealed class WinampSkin : IDisposable
    {
        /// <summary>
        /// The number of frames in each of the volume and balance strips; FrameIndex maps 0..1 onto
        /// indices 0 to 27 with it, and Load cuts this many frames from each strip.
        /// </summary>
        private const int FrameCount = 28;

        // Row r of text.bmp holds GlyphRows[r][c] at column c; '\0' marks the two unused cells
        // of row 0 before the space.
        private static readonly string[] GlyphRows =
        {
            "ABCDEFGHIJKLMNOPQRSTUVWXYZ\"@\0\0 ",
            "0123456789….:()-'!_+\\/[]^&%,=$#",
            "ÅÖÄ?*",
        };

        /// <summary>
        /// Each skin copies these into its own VisColors array, so colours that one skin overrides
        /// never change the defaults of the next skin loaded.
        /// </summary>
        private static readonly Color[] DefaultVisColors =
        {
            Color.FromRgb(0, 0, 0), Color.FromRgb(24, 33, 41), Color.FromRgb(239, 49, 16),
            Color.FromRgb(206, 41, 16), Color.FromRgb(214, 90, 0), Color.FromRgb(214, 102, 0),
            Color.FromRgb(214, 115, 0), Color.FromRgb(198, 123, 8), Color.FromRgb(222, 165, 24),
            Color.FromRgb(214, 181, 33), Color.FromRgb(189, 222, 41), Color.FromRgb(148, 222, 33),
            Color.FromRgb(41, 206, 16), Color.FromRgb(50, 190, 16), Color.FromRgb(57, 181, 16),
            Color.FromRgb(49, 156, 8), Color.FromRgb(41, 148, 0), Color.FromRgb(24, 132, 8),
            Color.FromRgb(255, 255, 255), Color.FromRgb(214, 214, 222), Color.FromRgb(181, 189, 189),
            Color.FromRgb(160, 170, 175), Color.FromRgb(148, 156, 165), Color.FromRgb(150, 150, 150),
        };

        /// <summary>
        /// Matches three comma-separated numbers of one to three digits at the start of a line,
        /// with spaces allowed around them; nothing is required after the third number, so
        /// "24,33,41 ; note" still matches.
        /// </summary>
        private static readonly Regex VisColorLine =
            new(@"^\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})");

        /// <summary>
        /// Keyed by the upper-case characters of GlyphRows; a character whose cell lies outside
        /// text.bmp gets no entry.
        /// </summary>
        private readonly Dictionary<char, BitmapSource> _glyphs = new();
        /// <summary>
        /// Index n holds the sprite for digit n, or null when no numbers sheet was found or it is
        /// too narrow.
        /// </summary>
        private readonly BitmapSource?[] _digits = new BitmapSource?[10];
        /// <summary>
        /// GetVolumeFrame(0) gives frame 0 and GetVolumeFrame(1) gives frame 27.
        /// </summary>
        private readonly BitmapSource?[] _volumeFrames = new BitmapSource?[FrameCount];
        private readonly BitmapSource?[] _balanceFrames = new BitmapSource?[FrameCount];

        /// <summary>
        /// Private, so skins come only from LoadFromFile.
        /// </summary>
        private WinampSkin()
        {
        }

        /// <summary>
        /// Becomes true once main.bmp decodes; without that sheet Load stops before reading any
        /// other, so every sprite stays null and all colours keep their defaults.
        /// </summary>
        public bool IsLoaded { get; private set; }

        // Every sprite is null when its bitmap is missing or too small for its rectangle; the
        // windows then fall back to another sprite or show nothing.
        public BitmapSource? Main { get; private set; }

        public BitmapSource? TitleBarActive { get; private set; }
        public BitmapSource? TitleBarShadeActive { get; private set; }
        public BitmapSource? TitleBarMinNormal { get; private set; }
        public BitmapSource? TitleBarMinPressed { get; private set; }
        public BitmapSource? TitleBarCloseNormal { get; private set; }
        public BitmapSource? TitleBarClosePressed { get; private set; }
        public BitmapSource? TitleBarShadeNormal { get; private set; }
        public BitmapSource? TitleBarShadePressed { get; private set; }
        public BitmapSource? TitleBarUnshadeNormal { get; private set; }
        public BitmapSource? TitleBarUnshadePressed { get; private set; }
        public BitmapSource? ShadePosBarBg { get; private set; }
        public BitmapSource? ShadePosBarThumb { get; private set; }

        public BitmapSource? BtnPrevNormal { get; private set; }
        public BitmapSource? BtnPrevPressed { get; private set; }
        public BitmapSource? BtnPlayNormal { get; private set; }
        public BitmapSource? BtnPlayPressed { get; private set; }
        public BitmapSource? BtnPauseNormal { get; private set; }
        public BitmapSource? BtnPausePressed { get; private set; }
        public BitmapSource? BtnStopNormal { get; private set; }
        public BitmapSource? BtnStopPressed { get; private set; }
        public BitmapSource? BtnNextNormal { get; private set; }
        public BitmapSource? BtnNextPressed { get; private set; }
        public BitmapSource? BtnEjectNormal { get; private set; }
        public BitmapSource? BtnEjectPressed { get; private set; }

        public BitmapSource? PosBarBg { get; private set; }
        public BitmapSource? PosBarThumbNormal { get; private set; }
        public BitmapSource? PosBarThumbPressed { get; private set; }

        public BitmapSource? StereoOn { get; private set; }
        public BitmapSource? MonoOff { get; private set; }

        public BitmapSource? StatusPlay { get; private set; }
        public BitmapSource? StatusPause { get; private set; }
        public BitmapSource? StatusStop { get; private set; }

        public BitmapSource? VolumeThumbNormal { get; private set; }
        public BitmapSource? BalanceThumbNormal { get; private set; }
        /// <summary>
        /// The frame that GetBalanceFrame(0.5) returns.
        /// </summary>
        public BitmapSource? BalanceCenterFrame => _balanceFrames[0];

        public BitmapSource? RepeatOffNormal { get; private set; }
        public BitmapSource? RepeatOnNormal { get; private set; }
        public BitmapSource? ShuffleOffNormal { get; private set; }
        public BitmapSource? ShuffleOnNormal { get; private set; }
        public BitmapSource? EqBtnOffNormal { get; private set; }
        public BitmapSource? EqBtnOnNormal { get; private set; }
        public BitmapSource? PlBtnOffNormal { get; private set; }
        public BitmapSource? PlBtnOnNormal { get; private set; }

        public BitmapSource? EqBackground { get; private set; }
        public BitmapSource? EqTitleBarActive { get; private set; }
        public BitmapSource? EqCloseNormal { get; private set; }
        public BitmapSource? EqClosePressed { get; private set; }
        public BitmapSource? EqOffButton { get; private set; }
        public BitmapSource? EqOnButton { get; private set; }
        public BitmapSource? EqPresetsButton { get; private set; }
        public BitmapSource? EqPresetsButtonPressed { get; private set; }
        public BitmapSource? EqSliderThumb { get; private set; }
        public BitmapSource? EqSliderThumbPressed { get; private set; }

        // Always 24 entries, because the visualizer indexes it directly.
        public Color[] VisColors { get; } = [.. DefaultVisColors];

        /// <summary>
        /// These defaults stand unless the [Text] section of pledit.txt gives a value for the key
        /// that HexColor can parse.
        /// </summary>
        public Color PlaylistNormal { get; private set; } = Color.FromRgb(0x00, 0xFF, 0x00);
        public Color PlaylistCurrent { get; private set; } = Color.FromRgb(0xFF, 0xFF, 0xFF);
        public Color PlaylistNormalBg { get; private set; } = Color.FromRgb(0x00, 0x00, 0x00);
        public Color PlaylistSelectedBg { get; private set; } = Color.FromRgb(0x00, 0x00, 0xC6);

        /// <summary>
        /// The archive is disposed on return, which is fine because ReadBitmap fully decodes each
        /// sheet and ReadLines reads whole files while the archive is still open. A skin without
        /// main.bmp comes back from the try block, also with IsLoaded false.
        /// </summary>
        public static WinampSkin LoadFromFile(string path)
        {
            try
            {
                using var zip = ZipFile.OpenRead(path);
                var skin = new WinampSkin();
                skin.Load(zip);
                return skin;
            }
            catch (Exception)
            {
                // A missing, unreadable or damaged file is reported through IsLoaded, which the
                // caller checks before replacing its current skin. A fresh instance is returned
                // so that nothing half loaded survives.
                return new WinampSkin();
            }
        }

        /// <summary>
        /// '7' gives _digits[7]; any other character, such as a space or a minus, gives null.
        /// </summary>
        public BitmapSource? GetDigit(char c) => c is >= '0' and <= '9' ? _digits[c - '0'] : null;

        /// <summary>
        /// Lookup uses the upper-case form, so 'q' draws the 'Q' cell and 'ö' the 'Ö' cell. A
        /// character that is not in GlyphRows, or whose cell was not cut, draws as a space. Null
        /// comes back only when the space cell is missing too: the space is at column 30, so
        /// text.bmp must be at least 155 pixels wide.
        /// </summary>
        public BitmapSource? GetChar(char c) =>
            _glyphs.TryGetValue(char.ToUpperInvariant(c), out var glyph)
                ? glyph
                : _glyphs.GetValueOrDefault(' ');

        /// <summary>
        /// Volume 0.75 gives 0.75 * 27 = 20.25, which is frame 20; out-of-range values are clamped
        /// first, so 1.2 gives frame 27.
        /// </summary>
        public BitmapSource? GetVolumeFrame(double volume) => _volumeFrames[FrameIndex(volume)];

        // t runs 0..1 with 0.5 the centre; frame 0 is the centre, frame 27 either end.
        public BitmapSource? GetBalanceFrame(double t) =>
            _balanceFrames[FrameIndex(Math.Abs(2 * t - 1))];

        /// <summary>
        /// After this call, GetDigit, GetChar and the frame getters return null, while the sprite
        /// properties keep their values.
        /// </summary>
        public void Dispose()
        {
            // Handed-out sprites are frozen and hold their own sheet, so they stay usable; only
            // the skin's tables are let go.
            _glyphs.Clear();
            Array.Clear(_digits);
            Array.Clear(_volumeFrames);
            Array.Clear(_balanceFrames);
        }

        /// <summary>
        /// Math.Round rounds halves to even. Volume 0.5 gives 13.5 and so frame 14. Balance t =
        /// 0.25 gives |2 * 0.25 - 1| = 0.5, also frame 14, which is the same frame that t = 0.75
        /// gives.
        /// </summary>
        private static int FrameIndex(double fraction) =>
            (int)Math.Round(Math.Clamp(fraction, 0, 1) * (FrameCount - 1));

        /// <summary>
        /// Every sheet except main.bmp is optional: Cut returns null for a missing sheet, so the
        /// sprites cut from it stay null and loading goes on with the next sheet.
        /// </summary>
        private void Load(ZipArchive zip)
        {
            var main = ReadBitmap(zip, "main.bmp");
            if (main is null)
                return;
            IsLoaded = true;
            Main = Cut(main, 0, 0, 275, 116);

            var titleBar = ReadBitmap(zip, "titlebar.bmp");
            TitleBarActive = Cut(titleBar, 27, 0, 275, 14);
            TitleBarShadeActive = Cut(titleBar, 27, 29, 275, 14);
            TitleBarMinNormal = Cut(titleBar, 9, 0, 9, 9);
            TitleBarMinPressed = Cut(titleBar, 9, 9, 9, 9);
            TitleBarCloseNormal = Cut(titleBar, 18, 0, 9, 9);
            TitleBarClosePressed = Cut(titleBar, 18, 9, 9, 9);
            TitleBarShadeNormal = Cut(titleBar, 0, 18, 9, 9);
            TitleBarShadePressed = Cut(titleBar, 9, 18, 9, 9);
            TitleBarUnshadeNormal = Cut(titleBar, 0, 27, 9, 9);
            TitleBarUnshadePressed = Cut(titleBar, 9, 27, 9, 9);
            ShadePosBarBg = Cut(titleBar, 0, 36, 17, 7);
            ShadePosBarThumb = Cut(titleBar, 20, 36, 3, 7);

            var buttons = ReadBitmap(zip, "cbuttons.bmp");
            BtnPrevNormal = Cut(buttons, 0, 0, 23, 18);
            BtnPrevPressed = Cut(buttons, 0, 18, 23, 18);
            BtnPlayNormal = Cut(buttons, 23, 0, 23, 18);
            BtnPlayPressed = Cut(buttons, 23, 18, 23, 18);
            BtnPauseNormal = Cut(buttons, 46, 0, 23, 18);
            BtnPausePressed = Cut(buttons, 46, 18, 23, 18);
            BtnStopNormal = Cut(buttons, 69, 0, 23, 18);
            BtnStopPressed = Cut(buttons, 69, 18, 23, 18);
            BtnNextNormal = Cut(buttons, 92, 0, 22, 18);
            BtnNextPressed = Cut(buttons, 92, 18, 22, 18);
            BtnEjectNormal = Cut(buttons, 114, 0, 22, 16);
            BtnEjectPressed = Cut(buttons, 114, 16, 22, 16);

            var posBar = ReadBitmap(zip, "posbar.bmp");
            PosBarBg = Cut(posBar, 0, 0, 248, 10);
            PosBarThumbNormal = Cut(posBar, 248, 0, 29, 10);
            // A cut needs its whole rectangle inside the sheet. This one needs posbar.bmp to be at
            // least 278 + 29 = 307 pixels wide, so a sheet 300 pixels wide still gives PosBarBg
            // and the normal thumb (248 + 29 = 277) but no pressed thumb.
            PosBarThumbPressed = Cut(posBar, 278, 0, 29, 10);

            var monoSter = ReadBitmap(zip, "monoster.bmp");
            StereoOn = Cut(monoSter, 0, 0, 29, 12);
            MonoOff = Cut(monoSter, 29, 12, 27, 12);

            var playPause = ReadBitmap(zip, "playpaus.bmp");
            StatusPlay = Cut(playPause, 0, 0, 9, 9);
            StatusPause = Cut(playPause, 9, 0, 9, 9);
            StatusStop = Cut(playPause, 18, 0, 9, 9);

            // nums_ex.bmp is read only when numbers.bmp is absent or fails to decode, not when it
            // is merely too small. Digit n is cut at x = 9n, so '7' starts at 63 and the sheet
            // needs a width of 90 for all ten digits.
            var numbers = ReadBitmap(zip, "numbers.bmp") ?? ReadBitmap(zip, "nums_ex.bmp");
            for (int n = 0; n < _digits.Length; n++)
                _digits[n] = Cut(numbers, n * 9, 0, 9, 13);

            var text = ReadBitmap(zip, "text.bmp");
            for (int row = 0; row < GlyphRows.Length; row++)
            {
                for (int col = 0; col < GlyphRows[row].Length; col++)
                {
                    char c = GlyphRows[row][col];
                    // Cell (row, col) starts at x = 5 * col, y = 6 * row, so '@' at row 0, column
                    // 27 is cut at (135, 0).
                    if (c != '\0' && Cut(text, col * 5, row * 6, 5, 6) is { } glyph)
                        _glyphs[c] = glyph;
                }
            }

            var volume = ReadBitmap(zip, "volume.bmp");
            var balance = ReadBitmap(zip, "balance.bmp");
            // Frame f starts 15 pixels below frame f - 1 and is 13 pixels tall. Frame 27 therefore
            // starts at y 405, and a strip needs 418 rows for every frame; a shorter strip loses
            // only the later frames.
            for (int f = 0; f < FrameCount; f++)
            {
                _volumeFrames[f] = Cut(volume, 0, f * 15, 68, 13);
                _balanceFrames[f] = Cut(balance, 9, f * 15, 38, 13);
            }
            // The thumbs sit below the frames at y 422, so a strip of exactly 418 rows has every
            // frame but no thumb.
            VolumeThumbNormal = Cut(volume, 15, 422, 14, 11);
            BalanceThumbNormal = Cut(balance, 15, 422, 14, 11);

            var shufRep = ReadBitmap(zip, "shufrep.bmp");
            RepeatOffNormal = Cut(shufRep, 0, 0, 28, 15);
            RepeatOnNormal = Cut(shufRep, 0, 30, 28, 15);
            ShuffleOffNormal = Cut(shufRep, 28, 0, 47, 15);
            ShuffleOnNormal = Cut(shufRep, 28, 30, 47, 15);
            EqBtnOffNormal = Cut(shufRep, 0, 61, 23, 12);
            EqBtnOnNormal = Cut(shufRep, 0, 73, 23, 12);
            PlBtnOffNormal = Cut(shufRep, 23, 61, 23, 12);
            PlBtnOnNormal = Cut(shufRep, 23, 73, 23, 12);

            var eqMain = ReadBitmap(zip, "eqmain.bmp");
            EqBackground = Cut(eqMain, 0, 0, 275, 116);
            EqTitleBarActive = Cut(eqMain, 0, 134, 275, 14);
            EqCloseNormal = Cut(eqMain, 0, 116, 9, 9);
            EqClosePressed = Cut(eqMain, 0, 125, 9, 9);
            EqOffButton = Cut(eqMain, 10, 119, 26, 12);
            EqOnButton = Cut(eqMain, 69, 119, 26, 12);
            EqPresetsButton = Cut(eqMain, 224, 164, 44, 12);
            EqPresetsButtonPressed = Cut(eqMain, 224, 176, 44, 12);
            EqSliderThumb = Cut(eqMain, 0, 164, 11, 11);
            EqSliderThumbPressed = Cut(eqMain, 0, 176, 11, 11);

            // Lines that do not start with r,g,b are skipped; colours the file does not give keep
            // their defaults.
            int index = 0;
            foreach (var line in ReadLines(zip, "viscolor.txt"))
            {
                // The loop stops after 24 colours, so any further lines are never parsed. index
                // counts matching lines, not file lines: if the third line of the file is a note,
                // the fourth line fills colour 2.
                if (index == VisColors.Length)
                    break;
                var match = VisColorLine.Match(line);
                if (match.Success)
                {
                    // Channel clamps each number to 255, so "300,0,0" gives (255, 0, 0) instead of
                    // failing.
                    VisColors[index++] =
                        Color.FromRgb(Channel(match, 1), Channel(match, 2), Channel(match, 3));
                }
            }

            // Keys compare without regard to case, so "normalbg" in the file matches the NormalBG
            // lookup below.
            var playlistText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool inTextSection = false;
            foreach (var rawLine in ReadLines(zip, "pledit.txt"))
            {
                var line = rawLine.Trim();
                int equals = line.IndexOf('=');
                // Every header switches the flag, so keys are taken only between a [Text] header
                // and the next header, and lines before any header are ignored. A line with no '='
                // or with '=' first (an empty key) is skipped, and a key given twice keeps its
                // last value.
                if (line.StartsWith('['))
                    inTextSection = line.Equals("[Text]", StringComparison.OrdinalIgnoreCase);
                else if (inTextSection && equals > 0)
                    playlistText[line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
            // A missing key or an unparsable value leaves the colour that was already set in
            // place.
            PlaylistNormal = HexColor(playlistText, "Normal") ?? PlaylistNormal;
            PlaylistCurrent = HexColor(playlistText, "Current") ?? PlaylistCurrent;
            PlaylistNormalBg = HexColor(playlistText, "NormalBG") ?? PlaylistNormalBg;
            PlaylistSelectedBg = HexColor(playlistText, "SelectedBG") ?? PlaylistSelectedBg;
        }

        // Entry.Name is the part after the last folder separator, so the file is found in any
        // folder of the archive.
        private static ZipArchiveEntry? FindEntry(ZipArchive zip, string fileName) =>
            zip.Entries.FirstOrDefault(
                e => e.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase));

        private static BitmapSource? ReadBitmap(ZipArchive zip, string fileName)
        {
            if (FindEntry(zip, fileName) is not { } entry)
                return null;

            // The decoder needs a seekable stream, which a zip entry is not.
            using var data = new MemoryStream();
            // Errors while reading the entry, as from a damaged archive, fall outside the try
            // below. They therefore reach LoadFromFile's catch and fail the whole skin, while a
            // bitmap that merely fails to decode costs only this sheet.
            using (var stream = entry.Open())
                stream.CopyTo(data);
            // CopyTo leaves the position at the end, and without the rewind the decoder would find
            // no data to read.
            data.Position = 0;

            try
            {
                // OnLoad decodes all pixels at once, so the memory stream can be disposed when
                // this method returns. Only the first frame is used.
                var decoder = BitmapDecoder.Create(
                    data, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                var sheet = decoder.Frames[0];
                // Freezing makes the sheet read-only and usable from any thread.
                sheet.Freeze();
                return sheet;
            }
            catch (Exception)
            {
                // The imaging codecs report a bad or unsupported bitmap through several exception
                // types; the skin then simply lacks this bitmap.
                return null;
            }
        }

        /// <summary>
        /// A missing file gives an empty list, so the colour loops in Load run zero times.
        /// StreamReader decodes as UTF-8 unless a byte order mark selects another encoding.
        /// </summary>
        private static List<string> ReadLines(ZipArchive zip, string fileName)
        {
            var lines = new List<string>();
            if (FindEntry(zip, fileName) is not { } entry)
                return lines;

            using var reader = new StreamReader(entry.Open());
            while (reader.ReadLine() is { } line)
                lines.Add(line);
            return lines;
        }

        /// <summary>
        /// Only the right and bottom edges are checked, which is enough because every caller passes
        /// a non-negative x and y. A rectangle that ends exactly at the sheet's edge still fits,
        /// for example 275 by 116 from a 275 by 116 main.bmp.
        /// </summary>
        private static BitmapSource? Cut(BitmapSource? sheet, int x, int y, int width, int height)
        {
            if (sheet is null || x + width > sheet.PixelWidth || y + height > sheet.PixelHeight)
                return null;

            var sprite = new CroppedBitmap(sheet, new Int32Rect(x, y, width, height));
            sprite.Freeze();
            return sprite;
        }

        private static byte Channel(Match match, int group) =>
            (byte)Math.Min(255, int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture));

        /// <summary>
        /// Every leading '#' is removed and only the first six hex digits count, so "#00FF00" and
        /// "00ff00ff" both give (0, 255, 0). Fewer than six characters, or a non-hex character
        /// among the six, gives null.
        /// </summary>
        private static Color? HexColor(Dictionary<string, string> section, string key)
        {
            if (!section.TryGetValue(key, out var value))
                return null;

            var hex = value.TrimStart('#');
            if (hex.Length < 6 || !uint.TryParse(hex.AsSpan(0, 6), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out var rgb))
                return null;
            // Each cast to byte keeps the low eight bits, which picks red, green and blue out of
            // 0xRRGGBB.
            return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
    }
}
