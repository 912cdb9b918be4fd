/*
 * Skinned ten-band equalizer window with a preamp slider that edits the gains of an AudioPlayer
 * and draws the response curve. Initialize must run with a skin and a player before the band
 * thumbs exist. It applies the skin images, creates the thumbs, reads the player's gains into
 * thumb positions and draws the graph. Dragging a thumb maps its top offset, from 0 to 52 with 26
 * in the middle, to a gain from +12 to -12 dB and writes it to the player at once. Band drags also
 * redraw the graph, which spline-interpolates the ten positions across the 113 columns of a 113×19
 * bitmap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PandAmp.Audio;
using PandAmp.Skins;

namespace PandAmp.Views;

public partial class EqualizerWindow : Window
{
    private WinampSkin? _skin;
    private AudioPlayer? _player;

    /// <summary>
    /// Replaced by the player's EqEnabled in Initialize, and kept in step with it by the on/off
    /// button.
    /// </summary>
    private bool _eqOn = true;

    // Band sliders
    private readonly Image[] _bandThumbs = new Image[10];
    /// <summary>
    /// Thumb top offsets in canvas units: 0 is +12 dB, 26 is 0 dB and 52 is -12 dB. RenderGraph
    /// reads these rather than the player's gains.
    /// </summary>
    private readonly double[] _bandPositions = new double[10];

    // Preamp
    private bool _isDraggingPreamp;
    /// <summary>
    /// Same offset scale as the bands, for the preamp thumb.
    /// </summary>
    private double _preampPosition = SliderCenter;

    // Dragging state
    private int _draggingBand = -1;

    // Graph - WriteableBitmap (pixel-perfect at any scale)
    private WriteableBitmap? _graphBitmap;
    private Color _graphLineColor = Color.FromRgb(28, 209, 72); // #1CD148
    /// <summary>
    /// One entry per bitmap column, filled by RenderGraph and then drawn into the bitmap.
    /// </summary>
    private readonly double[] _graphCurve = new double[113]; // normalized value per column (0..1)

    private const double SliderRange = 52;
    private const double SliderCenter = 26;
    private const double MaxGainDb = 12.0;
    /// <summary>
    /// Left edges of the ten 11-unit-wide band thumbs, 18 units apart, so gaps of 7 units lie
    /// between thumbs.
    /// </summary>
    private static readonly int[] BandXPositions = [0, 18, 36, 54, 72, 90, 108, 126, 144, 162];

    // Precomputed graph band x-positions and values (pre-allocated to avoid GC)
    private readonly double[] _graphBandX = new double[10];
    /// <summary>
    /// Reused on every redraw, because RenderGraph runs on each mouse move while a band is dragged.
    /// </summary>
    private readonly double[] _graphBandValues = new double[10];

    public EqualizerWindow()
    {
        InitializeComponent();

        // At 96 DPI one bitmap pixel equals one layout unit, and Bgra32 matches the packing done
        // by ColorToUint.
        _graphBitmap = new WriteableBitmap(113, 19, 96, 96, PixelFormats.Bgra32, null);
        ImgGraph.Source = _graphBitmap;

        // Initialize all thumbs at 0 dB position
        for (int i = 0; i < 10; i++)
            _bandPositions[i] = SliderCenter;
    }

    public void Initialize(WinampSkin skin, AudioPlayer player)
    {
        _skin = skin;
        _player = player;
        _eqOn = player.EqEnabled;

        ApplySkin();
        CreateBandSliders();
        SyncSlidersFromPlayer();
        RenderGraph();
    }

    public void ChangeSkin(WinampSkin newSkin)
    {
        _skin = newSkin;
        ApplySkin();
        UpdateBandSliderThumbs();
        RenderGraph();
    }

    private void SyncSlidersFromPlayer()
    {
        if (_player is null) return;

        for (int i = 0; i < 10; i++)
        {
            // For example, a +6 dB band gives 26 - 6/12*26 = 13.
            _bandPositions[i] = GainToY(_player.GetEqBandGain(i));
            // Thumbs stay null when CreateBandSliders ran without a skin, so only the stored
            // position is updated then.
            if (_bandThumbs[i] is not null)
                Canvas.SetTop(_bandThumbs[i], _bandPositions[i]);
        }

        _preampPosition = GainToY(_player.EqPreamp);
        Canvas.SetTop(ImgPreampThumb, _preampPosition);
    }

    private void ApplySkin()
    {
        if (_skin is null) return;

        ImgEqBg.Source = _skin.EqBackground;
        ImgEqTitleBar.Source = _skin.EqTitleBarActive;
        // Falls back to the main window's title-bar close images when the skin has no
        // equalizer-specific ones.
        ImgEqClose.Source = _skin.EqCloseNormal ?? _skin.TitleBarCloseNormal;
        ImgEqOnOff.Source = _eqOn ? _skin.EqOnButton : _skin.EqOffButton;
        ImgEqPresets.Source = _skin.EqPresetsButton;
        ImgPreampThumb.Source = _skin.EqSliderThumb;
    }

    private void CreateBandSliders()
    {
        if (_skin is null) return;

        // Clearing first keeps a repeated Initialize from stacking a second set of thumbs.
        BandSlidersCanvas.Children.Clear();

        for (int i = 0; i < 10; i++)
        {
            // Thumbs ignore hit testing, so presses reach the canvas and HitTestBand picks the
            // band from the x coordinate.
            var thumb = new Image
            {
                Source = _skin.EqSliderThumb,
                Width = 11,
                Height = 11,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            };
            // Nearest-neighbour scaling keeps the skin's pixel art sharp when SetScale enlarges
            // the window.
            RenderOptions.SetBitmapScalingMode(thumb, BitmapScalingMode.NearestNeighbor);

            Canvas.SetLeft(thumb, BandXPositions[i]);
            Canvas.SetTop(thumb, _bandPositions[i]);

            BandSlidersCanvas.Children.Add(thumb);
            _bandThumbs[i] = thumb;
        }
    }

    private void UpdateBandSliderThumbs()
    {
        if (_skin is null) return;

        foreach (var thumb in _bandThumbs)
        {
            if (thumb is not null)
                thumb.Source = _skin.EqSliderThumb;
        }

        ImgPreampThumb.Source = _skin.EqSliderThumb;
    }

    public void SetContextMenu(ContextMenu menu)
    {
        EqCanvas.ContextMenu = menu;
    }

    public void SetScale(double scale)
    {
        WindowScale.ScaleX = scale;
        WindowScale.ScaleY = scale;
    }

    // Value conversions
    private static double YToGain(double y) => (SliderCenter - y) / SliderCenter * MaxGainDb;
    /// <summary>
    /// The inverse of YToGain: YToGain(0) = 26/26*12 = +12 dB, YToGain(52) = -12 dB, and GainToY(0)
    /// = 26.
    /// </summary>
    private static double GainToY(double gainDb) => SliderCenter - (gainDb / MaxGainDb * SliderCenter);

    // Band slider interactions
    private int HitTestBand(double mouseX)
    {
        // The first pass matches a thumb exactly. The second widens each thumb by 4 on the left
        // and 3 on the right so presses in the gaps still pick a band: x=12 goes to band 0, x=15
        // to band 1. Presses past x=176 return -1.
        for (int i = 0; i < 10; i++)
        {
            double x = BandXPositions[i];
            if (mouseX >= x && mouseX < x + 11)
                return i;
        }

        for (int i = 0; i < 10; i++)
        {
            double x = BandXPositions[i];
            if (mouseX >= x - 4 && mouseX < x + 15)
                return i;
        }

        return -1;
    }

    private void Band_MouseDown(object s, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(BandSlidersCanvas);
        _draggingBand = HitTestBand(pos.X);

        if (_draggingBand >= 0)
        {
            // Capturing the mouse sends moves and the release to this canvas even when the pointer
            // leaves it.
            BandSlidersCanvas.CaptureMouse();
            UpdateBandFromMouse(_draggingBand, pos.Y);

            if (_skin is not null && _bandThumbs[_draggingBand] is not null)
                _bandThumbs[_draggingBand].Source = _skin.EqSliderThumbPressed;
        }

        e.Handled = true;
    }

    private void Band_MouseMove(object s, MouseEventArgs e)
    {
        if (_draggingBand < 0) return;

        var pos = e.GetPosition(BandSlidersCanvas);
        UpdateBandFromMouse(_draggingBand, pos.Y);
    }

    private void Band_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_draggingBand >= 0)
        {
            if (_skin is not null && _bandThumbs[_draggingBand] is not null)
                _bandThumbs[_draggingBand].Source = _skin.EqSliderThumb;

            _draggingBand = -1;
            BandSlidersCanvas.ReleaseMouseCapture();
        }
    }

    private void UpdateBandFromMouse(int band, double mouseY)
    {
        // Subtracting 5.5, half the thumb height, centres the thumb on the pointer. For example,
        // mouseY 10 gives y 4.5 and a gain of (26-4.5)/26*12 ≈ 9.9 dB.
        double y = Math.Clamp(mouseY - 5.5, 0, SliderRange);
        _bandPositions[band] = y;

        Canvas.SetTop(_bandThumbs[band], y);

        double gainDb = YToGain(y);
        // Without a player only the thumb and graph move.
        _player?.SetEqBandGain(band, (float)gainDb);

        RenderGraph();
    }

    // Preamp interactions
    private void Preamp_MouseDown(object s, MouseButtonEventArgs e)
    {
        // The preamp has no hit test, so a press anywhere on its canvas starts a drag.
        _isDraggingPreamp = true;
        PreampCanvas.CaptureMouse();
        UpdatePreampFromMouse(e.GetPosition(PreampCanvas).Y);

        if (_skin is not null)
            ImgPreampThumb.Source = _skin.EqSliderThumbPressed;

        e.Handled = true;
    }

    private void Preamp_MouseMove(object s, MouseEventArgs e)
    {
        if (!_isDraggingPreamp) return;
        UpdatePreampFromMouse(e.GetPosition(PreampCanvas).Y);
    }

    private void Preamp_MouseUp(object s, MouseButtonEventArgs e)
    {
        _isDraggingPreamp = false;
        PreampCanvas.ReleaseMouseCapture();

        if (_skin is not null)
            ImgPreampThumb.Source = _skin.EqSliderThumb;
    }

    private void UpdatePreampFromMouse(double mouseY)
    {
        double y = Math.Clamp(mouseY - 5.5, 0, SliderRange);
        _preampPosition = y;

        Canvas.SetTop(ImgPreampThumb, y);

        if (_player is not null)
        {
            double gainDb = YToGain(y);
            // The preamp does not feed the graph, so no redraw follows.
            _player.EqPreamp = (float)gainDb;
        }
    }

    // Graph rendering - WriteableBitmap for pixel-perfect 1:1px columns
    private unsafe void RenderGraph()
    {
        if (_graphBitmap is null) return;

        int w = 113;
        int h = 19;

        // Compute band positions (0..112) and normalized values (0..1 with y=0 at top)
        for (int i = 0; i < 10; i++)
            _graphBandX[i] = i * (112.0 / 9.0);

        for (int i = 0; i < 10; i++)
            _graphBandValues[i] = _bandPositions[i] / SliderRange; // 0=top ~12dB, 1=bottom ~-12dB

        for (int x = 0; x < w; x++)
        {
            // Find band location
            int i0 = 0;
            // Finds the segment between two adjacent bands that holds column x; column 112 lands
            // in the last segment, 8.
            for (int i = 0; i < 9; i++)
            {
                if (x >= _graphBandX[i] && x <= _graphBandX[i + 1]) { i0 = i; break; }
                if (i == 8) i0 = 8;
            }

            // Fraction of the way through the segment, and the 0.001 keeps the divisor non-zero.
            // For column 20 in segment 1 (12.44 to 24.89): (20-12.44)/12.45 ≈ 0.61.
            double u = (x - _graphBandX[i0]) / (_graphBandX[Math.Min(i0 + 1, 9)] - _graphBandX[i0] + 0.001);
            u = Math.Clamp(u, 0, 1);

            // Use neighboring bands for smooth spline
            double v0 = _graphBandValues[Math.Max(0, i0 - 1)];
            double v1 = _graphBandValues[i0];
            double v2 = _graphBandValues[Math.Min(9, i0 + 1)];
            double v3 = _graphBandValues[Math.Min(9, i0 + 2)];

            double val = CatmullRom(v0, v1, v2, v3, u);
            // The spline can overshoot between bands, so the value is clamped back into the
            // bitmap's height.
            _graphCurve[x] = Math.Clamp(val, 0, 1);
        }

        uint lineCol = ColorToUint(_graphLineColor);

        // The back buffer may be written only while locked, and AddDirtyRect must come before
        // Unlock so the change is shown.
        _graphBitmap.Lock();

        uint* basePtr = (uint*)_graphBitmap.BackBuffer;
        // A row can be wider in memory than 113 pixels, so every pixel index uses the stride.
        int stride = _graphBitmap.BackBufferStride / 4; // in uint32 units

        // Clear bitmap
        for (int row = 0; row < h; row++)
            for (int col = 0; col < w; col++)
                basePtr[row * stride + col] = 0u;

        // Draw per-column with vertical line fill between consecutive points
        int prevPixelY = -1;

        for (int x = 0; x < w; x++)
        {
            // Convert normalized y (0..1, 0=top) to pixel row (0..18)
            int pixelY = (int)(_graphCurve[x] * (h - 1));
            // For example, a value of 0.5 maps to row (int)(0.5*18) = 9.
            pixelY = Math.Clamp(pixelY, 0, h - 1);

            // Fill vertically from previous pixel to current to avoid gaps
            if (prevPixelY >= 0 && prevPixelY != pixelY)
            {
                // When the curve jumps rows between columns, this column is filled from the
                // previous row to the current one so the line stays joined: rows 3 then 7 fill
                // rows 3 to 7 at column x.
                int yMin = Math.Min(prevPixelY, pixelY);
                int yMax = Math.Max(prevPixelY, pixelY);
                for (int row = yMin; row <= yMax; row++)
                    basePtr[row * stride + x] = lineCol;
            }
            else
            {
                basePtr[pixelY * stride + x] = lineCol;
            }

            prevPixelY = pixelY;
        }

        _graphBitmap.AddDirtyRect(new Int32Rect(0, 0, w, h));
        _graphBitmap.Unlock();
    }

    /// <summary>
    /// Uniform Catmull-Rom spline, with p0 and p3 shaping the slopes at the segment's ends.
    /// </summary>
    private static double CatmullRom(double p0, double p1, double p2, double p3, double t)
    {
        // Catmull-Rom: p1 at t=0, p2 at t=1
        double t2 = t * t;
        double t3 = t2 * t;
        return 0.5 * (
            2.0 * p1 +
            (-p0 + p2) * t +
            (2.0 * p0 - 5.0 * p1 + 4.0 * p2 - p3) * t2 +
            (-p0 + 3.0 * p1 - 3.0 * p2 + p3) * t3
        );
    }

    /// <summary>
    /// Alpha is always forced to 255, so #1CD148 packs to 0xFF1CD148.
    /// </summary>
    private static uint ColorToUint(Color c)
    {
        // BGRA layout (little-endian DWORD): Blue, Green, Red, Alpha
        return 0xFF000000 | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
    }

    // Standard window behaviors
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only presses in the top 14-unit strip left of x=260 drag the window.
        var pos = e.GetPosition(EqCanvas);
        if (pos.Y > 14) return;
        if (pos.X >= 260) return;
        DragMove();
    }

    /// <summary>
    /// Marking the press handled stops it from routing up to the window's handlers.
    /// </summary>
    private void BtnClose_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null)
            ImgEqClose.Source = _skin.EqClosePressed ?? _skin.TitleBarClosePressed;
        e.Handled = true;
    }

    private void BtnClose_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null)
            ImgEqClose.Source = _skin.EqCloseNormal ?? _skin.TitleBarCloseNormal;
        // Hiding keeps the window and its slider state, so it can be shown again.
        Hide();
    }

    private void BtnOnOff_Click(object s, MouseButtonEventArgs e)
    {
        // The flag goes both to the button image and to the player's EqEnabled.
        _eqOn = !_eqOn;
        if (_skin is not null)
            ImgEqOnOff.Source = _eqOn ? _skin.EqOnButton : _skin.EqOffButton;

        if (_player is not null)
            _player.EqEnabled = _eqOn;
    }

    private void BtnPresets_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null)
            ImgEqPresets.Source = _skin.EqPresetsButtonPressed;
        e.Handled = true;
    }

    /// <summary>
    /// The presets button only swaps its pressed and normal images.
    /// </summary>
    private void BtnPresets_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null)
            ImgEqPresets.Source = _skin.EqPresetsButton;
    }
}
