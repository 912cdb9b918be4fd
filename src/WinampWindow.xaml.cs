/*
 * Drives a skinned, pixel-art media player window on top of a MainViewModel, drawing every control
 * from sprites supplied by a WinampSkin. Initialize wires the view model and skin, starts two
 * dispatcher timers (a 100 ms title ticker and a 50 ms visualizer), and opens the equalizer and
 * playlist child windows, which stay docked below it. Mouse, keyboard and media-key input become
 * view model commands or property writes. PropertyChanged notifications flow back into Update*
 * methods that swap sprites and move thumbs on the canvas. Skin changes, shade mode and double
 * size are pushed to the child windows as well, and Window_Closing stops the timers and
 * unsubscribes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PandAmp.ViewModels;
using PandAmp.Skins;
using Microsoft.Win32;

namespace PandAmp.Views;

public partial class WinampWindow : Window
{
    /// <summary>
    /// Null until Initialize runs; most handlers check _vm and _skin for null so events raised
    /// earlier do nothing.
    /// </summary>
    private MainViewModel _vm = null!;
    private WinampSkin _skin = null!;
    /// <summary>
    /// Both timers are DispatcherTimers, so their ticks run on the UI thread and can touch controls
    /// and the bitmap directly.
    /// </summary>
    private DispatcherTimer _tickerTimer = null!;
    private DispatcherTimer _visTimer = null!;
    private string _tickerText = "";
    /// <summary>
    /// Scroll position of the ticker in pixels, not characters; RenderTickerTo splits it into a
    /// character index and a sub-character pixel shift.
    /// </summary>
    private int _tickerOffset;
    private bool _isDraggingVolume;
    private bool _isDraggingBalance;
    private bool _isDraggingPos;
    private EqualizerWindow? _eqWindow;
    private PlaylistWindow? _plWindow;
    private bool _eqVisible;
    private bool _plVisible;
    /// <summary>
    /// Set only in Window_Closing; the child windows' Closing handlers read it to decide between
    /// hiding themselves and really closing.
    /// </summary>
    private bool _isClosing;

    /// <summary>
    /// ExitSkinModeRequested is raised by the context menu just before this window closes itself;
    /// SkinChanged carries the file path of a skin that loaded successfully.
    /// </summary>
    public event EventHandler? ExitSkinModeRequested;
    public event EventHandler<string>? SkinChanged;

    // Double-size mode
    private bool _doubleSize;

    // Shade mode
    private bool _shadeMode;

    // Visualizer modes
    private enum VisMode { Analyzer, Oscilloscope, Off }
    /// <summary>
    /// Cycled by Visualizer_Click in the order Analyzer, Oscilloscope, Off, then back to Analyzer.
    /// </summary>
    private VisMode _visMode = VisMode.Analyzer;
    private WriteableBitmap? _visBitmap;
    private const int TickerCharWidth = 5;
    private const int TickerVisibleWidth = 155;
    /// <summary>
    /// The two extra images cover the partly visible characters at the left and right edges while
    /// the text is shifted by a sub-character pixel offset.
    /// </summary>
    private const int TickerPoolSize = TickerVisibleWidth / TickerCharWidth + 2; // 33
    private readonly Image[] _tickerImages = new Image[TickerPoolSize];
    /// <summary>
    /// Number of leading pool images that were visible after the last render; RenderTickerTo
    /// collapses images from the new count up to this one.
    /// </summary>
    private int _tickerActiveCount;

    // Shade mode ticker pool
    private const int ShadeTickerVisibleWidth = 118;
    /// <summary>
    /// 118 / 5 = 23 whole characters, plus two for the partial edges.
    /// </summary>
    private const int ShadeTickerPoolSize = ShadeTickerVisibleWidth / TickerCharWidth + 2; // 25
    private readonly Image[] _shadeTickerImages = new Image[ShadeTickerPoolSize];
    private int _shadeTickerActiveCount;

    // Shade mode time display
    private const int ShadeTimeCharCount = 8; // MM:SS = 5 chars + spacing
    /// <summary>
    /// Only the first five images are used for the MM:SS string; UpdateShadeTimeDisplay collapses
    /// the rest.
    /// </summary>
    private readonly Image[] _shadeTimeImages = new Image[ShadeTimeCharCount];
    /// <summary>
    /// While true, playback position updates leave the shade thumb where the mouse put it.
    /// </summary>
    private bool _isDraggingShadePosBar;

    // Visualizer working buffers
    private readonly float[] _visSamples = new float[1024];
    /// <summary>
    /// Current bar heights in pixels (0..16), one per analyzer bar; values persist between ticks so
    /// bars can fall gradually.
    /// </summary>
    private readonly double[] _barHeights = new double[19];
    private readonly double[] _peakHeights = new double[19];
    /// <summary>
    /// Per-bar downward speed of the peak marker, reset to zero whenever the bar pushes the peak
    /// up, so peaks fall faster the longer they hang.
    /// </summary>
    private readonly double[] _peakFallSpeed = new double[19];
    /// <summary>
    /// Real and imaginary halves of the 512-point FFT, rewritten on each analyzer frame.
    /// </summary>
    private readonly double[] _fftReal = new double[512];
    private readonly double[] _fftImag = new double[512];
    private readonly uint[] _visBarColors = new uint[16]; // per-row BGRA
    private uint _visBgPixel, _visGridPixel, _visPeakPixel, _visOscPixel;
    private readonly uint[] _visBgBuffer = new uint[76 * 16]; // pre-filled bg + grid

    // Precomputed Hanning window values: 0.5 * (1 - cos(2π*i/(N-1)))
    private static readonly double[] HanningWindow = PrecomputeHanning(512);

    // Upper FFT bin of each analyzer bar (logarithmic spacing)
    private static readonly int[] BandBins = { 1, 2, 3, 4, 5, 6, 7, 9, 11, 14, 17, 21, 26, 32, 40, 50, 63, 80, 100 };

    /// <summary>
    /// Builds the window table once for the 512-sample FFT; both ends are 0 and the middle
    /// approaches 1, which tapers the sample block before the transform.
    /// </summary>
    private static double[] PrecomputeHanning(int n)
    {
        var w = new double[n];
        for (int i = 0; i < n; i++)
            w[i] = 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / (n - 1)));
        return w;
    }

    /// <summary>
    /// Only builds timers, the 76x16 visualizer bitmap and the image pools; nothing depends on the
    /// view model or skin until Initialize is called.
    /// </summary>
    public WinampWindow()
    {
        InitializeComponent();

        // Ticker timer
        _tickerTimer = new DispatcherTimer();
        // Each tick advances the ticker by one pixel, so the text scrolls at 10 pixels per second.
        _tickerTimer.Interval = TimeSpan.FromMilliseconds(100);
        _tickerTimer.Tick += TickerTimer_Tick;

        // Visualizer timer (~20fps)
        _visTimer = new DispatcherTimer();
        _visTimer.Interval = TimeSpan.FromMilliseconds(50);
        _visTimer.Tick += VisTimer_Tick;

        // Create visualizer WriteableBitmap (76x16, 32bpp BGRA)
        _visBitmap = new WriteableBitmap(76, 16, 96, 96, PixelFormats.Bgra32, null);
        ImgVisualizer.Source = _visBitmap;

        // Pre-build the ticker pool so visible length is constant
        for (int i = 0; i < TickerPoolSize; i++)
        {
            // Nearest-neighbour scaling keeps the 5x6 glyph sprites sharp when the window is
            // scaled to double size.
            var img = new Image { Width = TickerCharWidth, Height = 6, SnapsToDevicePixels = true, Visibility = Visibility.Collapsed };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            TitleTickerCanvas.Children.Add(img);
            _tickerImages[i] = img;
        }
        for (int i = 0; i < ShadeTickerPoolSize; i++)
        {
            var img = new Image { Width = TickerCharWidth, Height = 6, SnapsToDevicePixels = true, Visibility = Visibility.Collapsed };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            ShadeTickerCanvas.Children.Add(img);
            _shadeTickerImages[i] = img;
        }
        // The shade time images sit at fixed 5-pixel columns set once here, unlike the ticker
        // pools, which are positioned on every render.
        for (int i = 0; i < ShadeTimeCharCount; i++)
        {
            var img = new Image { Width = TickerCharWidth, Height = 6, SnapsToDevicePixels = true, Visibility = Visibility.Collapsed };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            Canvas.SetLeft(img, i * TickerCharWidth);
            Canvas.SetTop(img, 0);
            ShadeTimeCanvas.Children.Add(img);
            _shadeTimeImages[i] = img;
        }
    }

    /// <summary>
    /// Must be called once after construction; order matters because ApplySkin and
    /// RebuildVisColorCache need _skin, and the Update* calls need both _vm and _skin to do
    /// anything.
    /// </summary>
    public void Initialize(MainViewModel viewModel, WinampSkin skin)
    {
        _vm = viewModel;
        _skin = skin;
        DataContext = _vm;

        SetupContextMenu();
        ApplySkin();
        RebuildVisColorCache();

        // Subscribing here, after the fields are set, means the handlers never see a null view
        // model; Window_Closing removes the subscription.
        _vm.PropertyChanged += ViewModel_PropertyChanged;

        // The timers start before UpdateTicker sets the text, but ticks are dispatched on this
        // same thread and cannot run until Initialize returns.
        _tickerTimer.Start();
        _visTimer.Start();
        UpdatePlayStatus();
        UpdateTimeDisplay();
        UpdateVolumeDisplay();
        UpdateBalanceDisplay();
        UpdatePositionDisplay();
        UpdateTicker();

        // Show EQ and Playlist child windows
        _eqVisible = true;
        // Both child windows start shown, and the EQ and PL buttons are switched to their "on"
        // sprites to match.
        _plVisible = true;
        if (_skin is not null)
        {
            ImgEqBtn.Source = _skin.EqBtnOnNormal;
            ImgPlBtn.Source = _skin.PlBtnOnNormal;
        }

        // Defer child window creation to after main window renders
        Dispatcher.BeginInvoke(() =>
        {
            // At Loaded priority the main window has been laid out, so ActualHeight is valid for
            // the docking offsets in ShowEqWindow and ShowPlWindow.
            ShowEqWindow();
            ShowPlWindow();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Builds one context menu on the skin canvas; the same menu object is later handed to both
    /// child windows, so right-clicks anywhere show identical items.
    /// </summary>
    private void SetupContextMenu()
    {
        var shadeModeItem = new MenuItem { Header = "Windowshade Mode", IsCheckable = true };
        shadeModeItem.Click += (_, _) => ToggleShadeMode();

        var doubleSizeItem = new MenuItem { Header = "Double Size", IsCheckable = true };
        doubleSizeItem.Click += (_, _) =>
        {
            // A checkable MenuItem flips IsChecked before Click fires, so the new state is read
            // directly from the item.
            _doubleSize = doubleSizeItem.IsChecked;
            ApplyScale();
        };

        var eqItem = new MenuItem { Header = "Equalizer", IsCheckable = true };
        eqItem.Click += (_, _) => ToggleEq();

        var plItem = new MenuItem { Header = "Playlist", IsCheckable = true };
        plItem.Click += (_, _) => TogglePl();

        var alwaysOnTopItem = new MenuItem { Header = "Always on Top", IsCheckable = true };
        // Topmost is applied to this window only.
        alwaysOnTopItem.Click += (_, _) => Topmost = alwaysOnTopItem.IsChecked;

        var aboutItem = new MenuItem { Header = "About PandAmp" };
        aboutItem.Click += (_, _) => ShowAboutWindow();

        var exitItem = new MenuItem { Header = "Exit Skin Mode" };
        exitItem.Click += (_, _) =>
        {
            // The event is raised before Close so listeners can react while the window still
            // exists; Close then runs Window_Closing.
            ExitSkinModeRequested?.Invoke(this, EventArgs.Empty);
            Close();
        };

        var quitItem = new MenuItem { Header = "Quit Application" };
        // Unlike "Exit Skin Mode", this ends the whole application without raising
        // ExitSkinModeRequested.
        quitItem.Click += (_, _) => Application.Current.Shutdown();

        SkinCanvas.ContextMenu = new ContextMenu();
        SkinCanvas.ContextMenu.Items.Add(shadeModeItem);
        SkinCanvas.ContextMenu.Items.Add(doubleSizeItem);
        SkinCanvas.ContextMenu.Items.Add(new Separator());
        SkinCanvas.ContextMenu.Items.Add(eqItem);
        SkinCanvas.ContextMenu.Items.Add(plItem);
        SkinCanvas.ContextMenu.Items.Add(new Separator());
        SkinCanvas.ContextMenu.Items.Add(alwaysOnTopItem);
        SkinCanvas.ContextMenu.Items.Add(aboutItem);
        SkinCanvas.ContextMenu.Items.Add(new Separator());
        SkinCanvas.ContextMenu.Items.Add(exitItem);
        SkinCanvas.ContextMenu.Items.Add(quitItem);

        // Check marks are refreshed from the fields each time the menu opens, because shade mode,
        // double size and the EQ/PL state can also change through buttons and keys.
        SkinCanvas.ContextMenu.Opened += (_, _) =>
        {
            shadeModeItem.IsChecked = _shadeMode;
            doubleSizeItem.IsChecked = _doubleSize;
            eqItem.IsChecked = _eqVisible;
            plItem.IsChecked = _plVisible;
            alwaysOnTopItem.IsChecked = Topmost;
        };
    }

    /// <summary>
    /// Scales this window through the WindowScale transform and the children through SetScale, then
    /// re-docks them.
    /// </summary>
    private void ApplyScale()
    {
        double scale = _doubleSize ? 2.0 : 1.0;
        WindowScale.ScaleX = scale;
        WindowScale.ScaleY = scale;
        _eqWindow?.SetScale(scale);
        _plWindow?.SetScale(scale);
        // Layout is brought up to date first, so the docked windows follow the new heights.
        UpdateLayout();
        RepositionChildWindows();
    }

    /// <summary>
    /// The old skin is disposed before the new one is applied, so nothing may keep using sprites
    /// from the previous skin after this call.
    /// </summary>
    public void ChangeSkin(WinampSkin newSkin)
    {
        // Every sprite-dependent display is refreshed here because ApplySkin alone only sets the
        // static images and the volume.
        _skin?.Dispose();
        _skin = newSkin;
        ApplySkin();
        RebuildVisColorCache();
        UpdatePlayStatus();
        UpdateTimeDisplay();
        UpdateVolumeDisplay();
        UpdateBalanceDisplay();
        UpdatePositionDisplay();

        // The child windows receive the same skin instance, so the three windows share one skin
        // object.
        _eqWindow?.ChangeSkin(newSkin);
        _plWindow?.ChangeSkin(newSkin);
    }

    /// <summary>
    /// Assigns the skin's "normal" sprites to every static image on the main and shade layouts;
    /// state-driven images (status, digits, thumbs) are set by the Update* methods.
    /// </summary>
    private void ApplySkin()
    {
        if (_skin is null) return;

        ImgMain.Source = _skin.Main;
        ImgTitleBar.Source = _skin.TitleBarActive;
        ImgBtnClose.Source = _skin.TitleBarCloseNormal;
        ImgBtnMinimize.Source = _skin.TitleBarMinNormal;
        ImgBtnShade.Source = _skin.TitleBarShadeNormal;

        ImgBtnPrev.Source = _skin.BtnPrevNormal;
        ImgBtnPlay.Source = _skin.BtnPlayNormal;
        ImgBtnPause.Source = _skin.BtnPauseNormal;
        ImgBtnStop.Source = _skin.BtnStopNormal;
        ImgBtnNext.Source = _skin.BtnNextNormal;
        ImgBtnEject.Source = _skin.BtnEjectNormal;

        ImgPosBarBg.Source = _skin.PosBarBg;
        ImgPosThumb.Source = _skin.PosBarThumbNormal;

        ImgStereo.Source = _skin.StereoOn;
        ImgMono.Source = _skin.MonoOff;

        ImgBalanceBg.Source = _skin.BalanceCenterFrame;
        // Skins without a balance thumb fall back to the volume thumb sprite; UpdateBalanceDisplay
        // uses the same fallback.
        ImgBalanceThumb.Source = _skin.BalanceThumbNormal ?? _skin.VolumeThumbNormal;

        ImgShuffle.Source = _skin.ShuffleOffNormal;
        ImgRepeat.Source = _skin.RepeatOffNormal;

        ImgEqBtn.Source = _eqVisible ? _skin.EqBtnOnNormal : _skin.EqBtnOffNormal;
        ImgPlBtn.Source = _plVisible ? _skin.PlBtnOnNormal : _skin.PlBtnOffNormal;

        // Apply shade mode sprites
        ImgShadePrev.Source = _skin.BtnPrevNormal;
        ImgShadePlay.Source = _skin.BtnPlayNormal;
        ImgShadePause.Source = _skin.BtnPauseNormal;
        ImgShadeStop.Source = _skin.BtnStopNormal;
        ImgShadeNext.Source = _skin.BtnNextNormal;
        ImgShadeEject.Source = _skin.BtnEjectNormal;
        ImgShadePosBarBg.Source = _skin.ShadePosBarBg;
        ImgShadePosThumb.Source = _skin.ShadePosBarThumb;

        // The volume background frame depends on both the skin and the current volume, so it is
        // redrawn whenever the skin changes.
        UpdateVolumeDisplay();
    }

    // Media key support
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook on the window's HWND lets WndProc see raw WM_APPCOMMAND messages produced by
        // keyboard media keys.
        var source = PresentationSource.FromVisual(this) as HwndSource;
        source?.AddHook(WndProc);
    }

    /// <summary>
    /// Message and command numbers from the Windows API for application commands.
    /// </summary>
    private const int WM_APPCOMMAND = 0x0319;
    private const int APPCOMMAND_MEDIA_PLAY_PAUSE = 14;
    private const int APPCOMMAND_MEDIA_STOP = 13;
    private const int APPCOMMAND_MEDIA_NEXTTRACK = 11;

    /// <summary>
    /// Only three commands are acted on; every other message passes through with handled left
    /// false.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_APPCOMMAND && _vm is not null)
        {
            // The command code sits in the high word of lParam; masking with 0xFFF drops the top
            // four bits, which carry the input device.
            int cmd = (int)(((long)lParam >> 16) & 0xFFF);
            switch (cmd)
            {
                case APPCOMMAND_MEDIA_PLAY_PAUSE:
                    _vm.PlayPauseCommand.Execute(null);
                    handled = true;
                    break;
                case APPCOMMAND_MEDIA_STOP:
                    // Stop pauses playback only when it is playing; otherwise it is marked handled
                    // and does nothing.
                    if (_vm.IsPlaying) _vm.PlayPauseCommand.Execute(null);
                    handled = true;
                    break;
                case APPCOMMAND_MEDIA_NEXTTRACK:
                    _vm.SkipCommand.Execute(null);
                    handled = true;
                    break;
            }
        }
        // The return value is ignored by WPF unless handled is true; zero is the conventional
        // result for a processed WM_APPCOMMAND.
        return IntPtr.Zero;
    }

    // ViewModel property change handlers
    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Maps view model property names to the display refreshes that depend on them; other
        // properties are ignored.
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsPlaying):
                UpdatePlayStatus();
                break;
            case nameof(MainViewModel.CurrentPosition):
                UpdateTimeDisplay();
                UpdatePositionDisplay();
                break;
            case nameof(MainViewModel.Volume):
                UpdateVolumeDisplay();
                break;
            case nameof(MainViewModel.Balance):
                UpdateBalanceDisplay();
                break;
            case nameof(MainViewModel.SongTitle):
            case nameof(MainViewModel.ArtistName):
            case nameof(MainViewModel.CurrentSong):
                UpdateTicker();
                break;
        }
    }

    /// <summary>
    /// Three-way status: playing, paused with a song loaded, or stopped when there is no current
    /// song.
    /// </summary>
    private void UpdatePlayStatus()
    {
        if (_skin is null || _vm is null) return;

        // IsPlaying is checked first, so a playing song always shows the play icon regardless of
        // HasCurrentSong.
        if (_vm.IsPlaying)
            ImgPlayStatus.Source = _skin.StatusPlay;
        else if (_vm.HasCurrentSong)
            ImgPlayStatus.Source = _skin.StatusPause;
        else
            ImgPlayStatus.Source = _skin.StatusStop;
    }

    private void UpdateTimeDisplay()
    {
        if (_skin is null || _vm is null) return;

        var pos = _vm.CurrentPosition;
        // Minutes come from TotalMinutes truncated, so a position of 1:15:30 gives 75 minutes and
        // 30 seconds.
        int minutes = (int)pos.TotalMinutes;
        int seconds = pos.Seconds;

        // Only two minute digits exist; the tens digit is taken modulo 10, so 125 minutes shows as
        // 25.
        ImgMin10.Source = _skin.GetDigit((char)('0' + (minutes / 10) % 10));
        ImgMin1.Source = _skin.GetDigit((char)('0' + minutes % 10));
        ImgSec10.Source = _skin.GetDigit((char)('0' + seconds / 10));
        ImgSec1.Source = _skin.GetDigit((char)('0' + seconds % 10));

        if (_shadeMode)
            UpdateShadeTimeDisplay();
    }

    private void UpdateShadeTimeDisplay()
    {
        if (_skin is null || _vm is null) return;

        var pos = _vm.CurrentPosition;
        int minutes = (int)pos.TotalMinutes;
        int seconds = pos.Seconds;
        // Builds a five-character string such as "03:07" for 3 minutes 7 seconds, with the same
        // two-digit minute wrap as the main display.
        string timeStr = $"{(minutes / 10) % 10}{minutes % 10}:{seconds / 10}{seconds % 10}";

        // Glyphs come from GetChar, the ticker font, rather than the large GetDigit sprites used
        // on the main layout.
        for (int i = 0; i < ShadeTimeCharCount; i++)
        {
            if (i < timeStr.Length)
            {
                _shadeTimeImages[i].Source = _skin.GetChar(timeStr[i]);
                _shadeTimeImages[i].Visibility = Visibility.Visible;
            }
            else
            {
                _shadeTimeImages[i].Visibility = Visibility.Collapsed;
            }
        }
    }

    private void UpdateVolumeDisplay()
    {
        if (_skin is null || _vm is null) return;

        // The background frame is chosen by the skin from the 0..1 volume, so the slider colour
        // follows the level.
        ImgVolumeBg.Source = _skin.GetVolumeFrame(_vm.Volume);
        ImgVolumeThumb.Source = _skin.VolumeThumbNormal;
        // Volume 0..1 maps to 0..54 pixels; for example 0.5 puts the thumb at 27.
        double thumbPos = _vm.Volume * 54; // 68 - 14
        Canvas.SetLeft(ImgVolumeThumb, thumbPos);
    }

    private void UpdatePositionDisplay()
    {
        if (_skin is null || _vm is null) return;

        // Guards a zero or unknown duration, which would otherwise divide by zero; the thumb then
        // stays at the left.
        double fraction = _vm.TotalDuration.TotalSeconds > 0
            ? _vm.CurrentPosition.TotalSeconds / _vm.TotalDuration.TotalSeconds
            : 0;
        double thumbPos = fraction * 219; // 248 - 29
        Canvas.SetLeft(ImgPosThumb, Math.Max(0, thumbPos));

        // The shade thumb is left alone during a shade drag so playback updates do not fight the
        // mouse.
        if (_shadeMode && !_isDraggingShadePosBar)
            UpdateShadePositionDisplay();
    }

    private void UpdateShadePositionDisplay()
    {
        if (_vm is null) return;

        double fraction = _vm.TotalDuration.TotalSeconds > 0
            ? _vm.CurrentPosition.TotalSeconds / _vm.TotalDuration.TotalSeconds
            : 0;
        // The shade track is 17 pixels wide with a 3-pixel thumb, so the thumb travels 0..14; 30 s
        // into a 60 s song gives 7.
        double thumbPos = fraction * 14; // 17 - 3
        Canvas.SetLeft(ImgShadePosThumb, Math.Clamp(thumbPos, 0, 14));
    }

    private void UpdateTicker()
    {
        if (_vm is null) return;

        string song = _vm.SongTitle;
        string artist = _vm.ArtistName;
        // An empty or null artist gives the title alone, otherwise "Title - Artist".
        _tickerText = string.IsNullOrEmpty(artist)
            ? song
            : $"{song} - {artist}";
        // The star padding separates repeats of the text as it wraps, and guarantees at least 14
        // characters, so the modulo in RenderTickerTo never divides by zero.
        _tickerText = $"  ***  {_tickerText}  ***  ";
        _tickerOffset = 0;
        RenderTickerText();
    }

    private void TickerTimer_Tick(object? sender, EventArgs e)
    {
        // Wraps when the pixel offset reaches the full text width; for a 20-character text that is
        // after 100 ticks, i.e. 10 seconds.
        _tickerOffset++;
        if (_tickerOffset >= _tickerText.Length * TickerCharWidth)
            _tickerOffset = 0;
        RenderTickerText();
    }

    private void RenderTickerText()
    {
        if (_skin is null) return;
        RenderTickerTo(_tickerImages, TickerPoolSize, ref _tickerActiveCount);
        RenderTickerTo(_shadeTickerImages, ShadeTickerPoolSize, ref _shadeTickerActiveCount);
    }

    private void RenderTickerTo(Image[] pool, int poolSize, ref int activeCount)
    {
        if (_skin is null) return;

        // An offset of 12 pixels starts at character 2 and shifts every glyph 2 pixels left.
        int charOffset = _tickerOffset / TickerCharWidth;
        int pixOffset = _tickerOffset % TickerCharWidth;

        int used = 0;
        for (int i = 0; i < poolSize; i++)
        {
            // Indexes wrap around the text, so the end of the string is followed directly by its
            // beginning.
            int textIdx = (charOffset + i) % _tickerText.Length;
            char c = _tickerText[textIdx];
            var bmp = _skin.GetChar(c);
            var img = pool[i];

            // Characters without a glyph in the skin are collapsed, leaving a 5-pixel gap at that
            // slot.
            if (bmp is not null)
            {
                img.Source = bmp;
                Canvas.SetLeft(img, i * TickerCharWidth - pixOffset);
                Canvas.SetTop(img, 0);
                img.Visibility = Visibility.Visible;
                used = i + 1;
            }
            else
            {
                img.Visibility = Visibility.Collapsed;
            }
        }

        // Hide any leftover images from a previous frame
        for (int i = used; i < activeCount; i++)
            pool[i].Visibility = Visibility.Collapsed;
        // The active count becomes one past the last visible slot, to be used as the upper bound
        // for collapsing on the next call.
        activeCount = used;
    }

    /// <summary>
    /// Converts the skin's visualizer palette into packed pixels once per skin; the palette needs
    /// at least 24 entries because indices up to 23 are read.
    /// </summary>
    private void RebuildVisColorCache()
    {
        if (_skin is null) return;
        // Index 0 is the background, 1 the grid dots, 2..17 the bar rows, 18 the oscilloscope line
        // and 23 the peak markers.
        var c = _skin.VisColors;
        // Background pixel (BGRA)
        _visBgPixel = ColorToUint(c[0]);
        _visGridPixel = ColorToUint(c[1]);
        // Bar colors per row (16 rows, bottom-up mapping from color indices 2-17)
        for (int row = 0; row < 16; row++)
        {
            // Row 0 is the top pixel row and uses colour 2; row 15, the bottom, uses colour 17.
            // The clamp never changes a value for rows 0..15.
            int ci = Math.Clamp(2 + row, 2, 17);
            _visBarColors[row] = ColorToUint(c[ci]);
        }
        // Peak color
        _visPeakPixel = ColorToUint(c[23]);
        // Oscilloscope color
        _visOscPixel = ColorToUint(c[18]);
        // Pre-fill bg buffer
        for (int r = 0; r < 16; r++)
            for (int col = 0; col < 76; col++)
                _visBgBuffer[r * 76 + col] = (col % 2 == 0 && r % 2 != 0) ? _visGridPixel : _visBgPixel;
    }

    /// <summary>
    /// Packs as 0xAARRGGBB with alpha forced to 255; on little-endian memory this is the B, G, R, A
    /// byte order the Bgra32 bitmap expects.
    /// </summary>
    private static uint ColorToUint(Color c)
        => 0xFF000000 | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;

    private void Visualizer_Click(object s, MouseButtonEventArgs e)
    {
        // Each click advances one mode; switching to Off also blanks the bitmap, because
        // VisTimer_Tick stops drawing and would leave the last frame.
        _visMode = _visMode switch
        {
            VisMode.Analyzer => VisMode.Oscilloscope,
            VisMode.Oscilloscope => VisMode.Off,
            _ => VisMode.Analyzer
        };
        if (_visMode == VisMode.Off)
            ClearVisualizer();
    }

    private void VisTimer_Tick(object? sender, EventArgs e)
    {
        if (_vm is null || _skin is null || _visBitmap is null) return;
        // When playback stops or pauses, nothing is drawn and the last frame stays on screen.
        if (_visMode == VisMode.Off || !_vm.IsPlaying) return;

        var vizProvider = _vm.Player.VisualizerProvider;
        if (vizProvider is null) return;

        // Fills all 1024 samples; the analyzer uses the first 512 and the oscilloscope samples
        // across all 1024.
        vizProvider.GetSamples(_visSamples);

        if (_visMode == VisMode.Analyzer)
            RenderAnalyzer();
        else
            RenderOscilloscope();
    }

    private unsafe void ClearVisualizer()
    {
        if (_visBitmap is null) return;
        _visBitmap.Lock();
        var ptr = (uint*)_visBitmap.BackBuffer;
        uint bg = _visBgPixel;
        for (int i = 0; i < 76 * 16; i++)
            ptr[i] = bg;
        _visBitmap.AddDirtyRect(new Int32Rect(0, 0, 76, 16));
        _visBitmap.Unlock();
    }

    private unsafe void RenderAnalyzer()
    {
        if (_visBitmap is null) return;

        // FFT
        for (int i = 0; i < 512; i++)
        {
            // Windowing before the transform reduces spectral leakage between neighbouring bins.
            _fftReal[i] = _visSamples[i] * HanningWindow[i];
            _fftImag[i] = 0;
        }
        FFT(_fftReal, _fftImag, 512);

        // Compute 19 bar heights (19 bars for 76px / 4px = 19 bars)
        // Map FFT bins 1..100 onto the 19 bars with logarithmic spacing
        for (int b = 0; b < 19; b++)
        {
            // Bar b covers bins from the previous bar's upper bin through its own, so neighbouring
            // bars share their boundary bin; bar 0 covers only bin 1.
            int lo = b == 0 ? 1 : BandBins[b - 1];
            int hi = Math.Min(BandBins[b], 255);
            double maxMag = 0;
            for (int f = lo; f <= hi; f++)
            {
                double mag = _fftReal[f] * _fftReal[f] + _fftImag[f] * _fftImag[f];
                if (mag > maxMag) maxMag = mag;
            }
            // The peak magnitude in the band is scaled by 256, half the FFT length, so a
            // full-scale sine lands near 1.0.
            double amp = Math.Sqrt(maxMag) / 256.0;
            double height;
            if (amp < 1e-10)
                height = 0;
            else
            {
                // -48dB..0dB mapped onto 0..16 pixels
                var db = 20.0 * Math.Log10(amp);
                // An amplitude of 0.0625 is about -24 dB, giving (−24 + 48) × 16/48 ≈ 8 pixels;
                // 1.0 gives the full 16 and anything at or below -48 dB gives 0.
                height = Math.Clamp((db + 48.0) * (16.0 / 48.0), 0, 16);
            }
            // Bars jump up immediately but fall at most 0.5 pixel per frame, about 10 pixels per
            // second at the 50 ms tick.
            if (height >= _barHeights[b])
                _barHeights[b] = height;
            else
                _barHeights[b] = Math.Max(height, _barHeights[b] - 0.5);
            // A bar reaching or passing its peak lifts the peak and resets its fall speed.
            if (_barHeights[b] >= _peakHeights[b])
            {
                _peakHeights[b] = _barHeights[b];
                _peakFallSpeed[b] = 0;
            }
            else
            {
                // Fall speed grows by 0.05 per frame, so after four frames without a new peak it
                // has dropped 0.05+0.1+0.15+0.2 = 0.5 pixel.
                _peakFallSpeed[b] += 0.05;
                _peakHeights[b] = Math.Max(0, _peakHeights[b] - _peakFallSpeed[b]);
            }
        }

        // Draw to back buffer
        _visBitmap.Lock();
        var ptr = (uint*)_visBitmap.BackBuffer;
        // Stride is converted from bytes to 32-bit pixels so rows can be addressed as ptr[row *
        // stride + column].
        int stride = _visBitmap.BackBufferStride / 4;

        // Copy pre-filled bg buffer to back buffer
        if (stride == 76)
        {
            // When rows are packed with no padding, the whole 76x16 background with its grid is
            // copied in one block; otherwise it is copied row by row.
            fixed (uint* src = _visBgBuffer)
                Buffer.MemoryCopy(src, ptr, 76 * 16 * 4, 76 * 16 * 4);
        }
        else
        {
            for (int r = 0; r < 16; r++)
            {
                for (int c = 0; c < 76; c++)
                    ptr[r * stride + c] = _visBgBuffer[r * 76 + c];
            }
        }

        // Draw bars
        for (int barIdx = 0; barIdx < 19; barIdx++)
        {
            // Bars are 3 pixels wide on a 4-pixel pitch, leaving a one-pixel gap; 19 bars fill the
            // 76-pixel width.
            int x = barIdx * 4;
            int h = (int)_barHeights[barIdx];
            if (h > 16) h = 16;
            for (int row = 0; row < h; row++)
            {
                // Height counts up from the bottom, so row 0 of a bar is drawn on pixel row 15.
                int pixY = 15 - row;
                uint color = _visBarColors[pixY];
                int off = pixY * stride + x;
                ptr[off] = color;
                ptr[off + 1] = color;
                ptr[off + 2] = color;
            }
            // Peak indicator
            int peakHeight = (int)_peakHeights[barIdx];
            if (peakHeight > 0 && peakHeight <= 16)
            {
                // The peak marker sits on the top row of a bar of that height: a peak of 16 lands
                // on row 0 and a peak of 1 on row 15.
                int peakPixY = 16 - peakHeight;
                int off = peakPixY * stride + x;
                ptr[off] = _visPeakPixel;
                ptr[off + 1] = _visPeakPixel;
                ptr[off + 2] = _visPeakPixel;
            }
        }

        _visBitmap.AddDirtyRect(new Int32Rect(0, 0, 76, 16));
        _visBitmap.Unlock();
    }

    private unsafe void RenderOscilloscope()
    {
        if (_visBitmap is null) return;

        _visBitmap.Lock();
        var ptr = (uint*)_visBitmap.BackBuffer;
        int stride = _visBitmap.BackBufferStride / 4;
        uint bg = _visBgPixel;

        // Clear to background (opaque - fast for small area)
        for (int y = 0; y < 16; y++)
            for (int x = 0; x < 76; x++)
                ptr[y * stride + x] = bg;

        // Draw waveform with connected lines
        uint color = _visOscPixel;
        // 1024 / 76 = 13 samples per column, so column x reads sample 13x and only every
        // thirteenth sample, up to index 975, is drawn.
        int samplesPerCol = _visSamples.Length / 76;
        int prevPixY = 8; // center
        for (int x = 0; x < 76; x++)
        {
            int si = x * samplesPerCol;
            float sample = _visSamples[si];
            // Row 8 is the zero line: a sample of 0.5 maps to row 4, 1.0 to row 0, and −1.0 to 16,
            // which is clamped to 15.
            int pixY = (int)(8 - sample * 8);
            if (pixY < 0) pixY = 0;
            else if (pixY > 15) pixY = 15;

            // Draw vertical segment from prev to current to fill gaps
            int fromY = prevPixY < pixY ? prevPixY : pixY;
            // Filling from the previous row to the current one joins consecutive points into a
            // continuous trace instead of isolated dots.
            int toY = prevPixY > pixY ? prevPixY : pixY;
            for (int y = fromY; y <= toY; y++)
                ptr[y * stride + x] = color;
            prevPixY = pixY;
        }

        _visBitmap.AddDirtyRect(new Int32Rect(0, 0, 76, 16));
        _visBitmap.Unlock();
    }

    // Iterative radix-2 Cooley-Tukey FFT
    private static void FFT(double[] real, double[] imag, int n)
    {
        // n must be a power of two; for 512 this gives 9 bits for the reordering.
        int bits = (int)Math.Log2(n);
        for (int i = 0; i < n; i++)
        {
            // Swapping only when j > i exchanges each pair once; swapping again for the partner
            // index would undo it.
            int j = BitReverse(i, bits);
            if (j > i)
            {
                (real[i], real[j]) = (real[j], real[i]);
                (imag[i], imag[j]) = (imag[j], imag[i]);
            }
        }
        // Each pass merges butterflies of doubling size, 2, 4, ... n, reading the data in place.
        for (int len = 2; len <= n; len *= 2)
        {
            int half = len / 2;
            // The negative angle gives the forward transform; the twiddle factor is advanced by
            // complex multiplication instead of calling Cos and Sin for every j.
            double angle = -2.0 * Math.PI / len;
            double wlenReal = Math.Cos(angle);
            double wlenImag = Math.Sin(angle);
            for (int i = 0; i < n; i += len)
            {
                double curReal = 1, curImag = 0;
                for (int j = 0; j < half; j++)
                {
                    int u = i + j, v = i + j + half;
                    double tReal = curReal * real[v] - curImag * imag[v];
                    double tImag = curReal * imag[v] + curImag * real[v];
                    real[v] = real[u] - tReal;
                    imag[v] = imag[u] - tImag;
                    real[u] += tReal;
                    imag[u] += tImag;
                    // The temporary holds the new real part so the old curReal is still available
                    // when computing curImag.
                    var nextReal = curReal * wlenReal - curImag * wlenImag;
                    curImag = curReal * wlenImag + curImag * wlenReal;
                    curReal = nextReal;
                }
            }
        }
    }

    /// <summary>
    /// Reverses the lowest bits of val; with 9 bits, 1 (000000001) becomes 256 (100000000).
    /// </summary>
    private static int BitReverse(int val, int bits)
    {
        int result = 0;
        for (int i = 0; i < bits; i++)
        {
            // Shifts the result left and appends val's lowest bit, consuming val from its low end.
            result = (result << 1) | (val & 1);
            val >>= 1;
        }
        return result;
    }

    // Main window transport buttons
    private void BtnPrev_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnPrev.Source = _skin.BtnPrevPressed;
        e.Handled = true;
    }

    private void BtnPrev_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnPrev.Source = _skin.BtnPrevNormal;
        // Releasing the previous-track sprite runs ThumbsUpCommand on the view model.
        _vm?.ThumbsUpCommand.Execute(null);
    }

    private void BtnPlay_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnPlay.Source = _skin.BtnPlayPressed;
        e.Handled = true;
    }

    private void BtnPlay_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnPlay.Source = _skin.BtnPlayNormal;
        _vm?.PlayPauseCommand.Execute(null);
    }

    private void BtnPause_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnPause.Source = _skin.BtnPausePressed;
        e.Handled = true;
    }

    private void BtnPause_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnPause.Source = _skin.BtnPauseNormal;
        _vm?.PlayPauseCommand.Execute(null);
    }

    private void BtnStop_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnStop.Source = _skin.BtnStopPressed;
        e.Handled = true;
    }

    private void BtnStop_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnStop.Source = _skin.BtnStopNormal;
        // Stop acts as pause, and only while playing, as the media-key Stop does.
        if (_vm?.IsPlaying == true) _vm.PlayPauseCommand.Execute(null);
    }

    private void BtnNext_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnNext.Source = _skin.BtnNextPressed;
        e.Handled = true;
    }

    private void BtnNext_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnNext.Source = _skin.BtnNextNormal;
        _vm?.SkipCommand.Execute(null);
    }

    private void BtnEject_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnEject.Source = _skin.BtnEjectPressed;
        e.Handled = true;
    }

    private void BtnEject_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnEject.Source = _skin.BtnEjectNormal;
        // The eject button opens the skin file dialog rather than a media command.
        LoadSkinFromDialog();
    }

    // Shade mode transport buttons (same handlers as main, different images + coords)
    private void ShadePrev_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadePrev.Source = _skin.BtnPrevPressed;
        e.Handled = true;
    }

    private void ShadePrev_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadePrev.Source = _skin.BtnPrevNormal;
        _vm?.ThumbsUpCommand.Execute(null);
    }

    private void ShadePlay_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadePlay.Source = _skin.BtnPlayPressed;
        e.Handled = true;
    }

    private void ShadePlay_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadePlay.Source = _skin.BtnPlayNormal;
        _vm?.PlayPauseCommand.Execute(null);
    }

    private void ShadePause_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadePause.Source = _skin.BtnPausePressed;
        e.Handled = true;
    }

    private void ShadePause_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadePause.Source = _skin.BtnPauseNormal;
        _vm?.PlayPauseCommand.Execute(null);
    }

    private void ShadeStop_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadeStop.Source = _skin.BtnStopPressed;
        e.Handled = true;
    }

    private void ShadeStop_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadeStop.Source = _skin.BtnStopNormal;
        // Like the main Stop button, this only acts while something is playing.
        if (_vm?.IsPlaying == true) _vm.PlayPauseCommand.Execute(null);
    }

    private void ShadeNext_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadeNext.Source = _skin.BtnNextPressed;
        e.Handled = true;
    }

    private void ShadeNext_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadeNext.Source = _skin.BtnNextNormal;
        _vm?.SkipCommand.Execute(null);
    }

    private void ShadeEject_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadeEject.Source = _skin.BtnEjectPressed;
        e.Handled = true;
    }

    private void ShadeEject_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgShadeEject.Source = _skin.BtnEjectNormal;
        LoadSkinFromDialog();
    }

    private void ShadePos_MouseDown(object s, MouseButtonEventArgs e)
    {
        // Capturing the mouse keeps move and up events arriving even when the pointer leaves the
        // 17-pixel track.
        _isDraggingShadePosBar = true;
        ShadePosCanvas.CaptureMouse();
        UpdateShadePosFromMouse(e.GetPosition(ShadePosCanvas).X);
        e.Handled = true;
    }

    private void ShadePos_MouseMove(object s, MouseEventArgs e)
    {
        if (!_isDraggingShadePosBar) return;
        UpdateShadePosFromMouse(e.GetPosition(ShadePosCanvas).X);
    }

    private void ShadePos_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_isDraggingShadePosBar)
        {
            _isDraggingShadePosBar = false;
            ShadePosCanvas.ReleaseMouseCapture();
            UpdateShadePositionDisplay();
        }
    }

    private void UpdateShadePosFromMouse(double mouseX)
    {
        // Mouse X over the 17-pixel track becomes a fraction, then a 0..14 thumb offset; x = 8.5
        // gives 7. Only the thumb is moved; the view model position is not written.
        double thumbPos = Math.Clamp(mouseX / 17.0, 0, 1) * 14;
        Canvas.SetLeft(ImgShadePosThumb, Math.Clamp(thumbPos, 0, 14));
    }

    // Close button
    private void BtnClose_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnClose.Source = _skin.TitleBarClosePressed;
        e.Handled = true;
    }

    private void BtnClose_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnClose.Source = _skin.TitleBarCloseNormal;
        // Closing from the title bar ends the whole application, not just this window.
        Application.Current.Shutdown();
    }

    // Minimize button
    private void BtnMinimize_MouseDown(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnMinimize.Source = _skin.TitleBarMinPressed;
        e.Handled = true;
    }

    private void BtnMinimize_MouseUp(object s, MouseButtonEventArgs e)
    {
        if (_skin is not null) ImgBtnMinimize.Source = _skin.TitleBarMinNormal;
        WindowState = WindowState.Minimized;
    }

    // Shade button
    private void BtnShade_MouseDown(object s, MouseButtonEventArgs e)
    {
        // In shade mode the pressed sprite is the "unshade" variant, falling back to the shade
        // sprite when the skin lacks it.
        if (_skin is not null)
            ImgBtnShade.Source = !_shadeMode
                ? _skin.TitleBarShadePressed
                : _skin.TitleBarUnshadePressed ?? _skin.TitleBarShadePressed;
        e.Handled = true;
    }

    private void BtnShade_MouseUp(object s, MouseButtonEventArgs e)
    {
        ToggleShadeMode();
    }

    private void ToggleShadeMode()
    {
        _shadeMode = !_shadeMode;
        ApplyShadeMode();
    }

    private void ApplyShadeMode()
    {
        if (_skin is null) return;

        if (_shadeMode)
        {
            // Shade height = titlebar only (14 skin units)
            SkinCanvas.Height = 14;
            // Skins without a dedicated shade title bar reuse the normal active title bar.
            ImgTitleBar.Source = _skin.TitleBarShadeActive ?? _skin.TitleBarActive;

            // Hide normal UI, show shade overlay
            ImgMain.Visibility = Visibility.Collapsed;
            ShadeOverlay.Visibility = Visibility.Visible;
            ImgBtnShade.Source = _skin.TitleBarUnshadeNormal ?? _skin.TitleBarShadeNormal;

            // Update shade visuals
            UpdateShadeTimeDisplay();
            // The shade time and position were not updated while shade mode was off, so they are
            // refreshed as it turns on.
            UpdateShadePositionDisplay();
        }
        else
        {
            // Normal height
            SkinCanvas.Height = 116;
            ImgTitleBar.Source = _skin.TitleBarActive;

            // Show normal UI, hide shade overlay
            ImgMain.Visibility = Visibility.Visible;
            ShadeOverlay.Visibility = Visibility.Collapsed;
            ImgBtnShade.Source = _skin.TitleBarShadeNormal;
        }

        // Reposition child windows relative to new height
        RepositionChildWindows();
    }

    // Shuffle
    private bool _shuffleOn;
    private void BtnShuffle_Click(object s, MouseButtonEventArgs e)
    {
        // Toggles only the local flag and its sprite; no view model member is touched here.
        _shuffleOn = !_shuffleOn;
        if (_skin is not null)
            ImgShuffle.Source = _shuffleOn ? _skin.ShuffleOnNormal : _skin.ShuffleOffNormal;
    }

    // Repeat
    private bool _repeatOn;
    private void BtnRepeat_Click(object s, MouseButtonEventArgs e)
    {
        _repeatOn = !_repeatOn;
        if (_skin is not null)
            ImgRepeat.Source = _repeatOn ? _skin.RepeatOnNormal : _skin.RepeatOffNormal;
    }

    // Balance
    private void UpdateBalanceDisplay()
    {
        if (_skin is null || _vm is null) return;

        // Balance −1..+1 maps to 0..1; for example −0.5 gives 0.25.
        double t = (_vm.Balance + 1.0) / 2.0; // 0..1
        ImgBalanceBg.Source = _skin.GetBalanceFrame(t);
        ImgBalanceThumb.Source = _skin.BalanceThumbNormal ?? _skin.VolumeThumbNormal;
        // The thumb travels 0..24 pixels; t = 0.25 places it at 6.
        double thumbPos = t * (38.0 - 14.0); // canvas width minus thumb width
        Canvas.SetLeft(ImgBalanceThumb, thumbPos);
    }

    // Volume slider drag
    private void Volume_MouseDown(object s, MouseButtonEventArgs e)
    {
        _isDraggingVolume = true;
        ((UIElement)s).CaptureMouse();
        // The value is set on the press itself, so a single click without dragging jumps the
        // volume.
        UpdateVolumeFromMouse(e.GetPosition((UIElement)s).X);
        e.Handled = true;
    }

    private void Volume_MouseMove(object s, MouseEventArgs e)
    {
        if (!_isDraggingVolume) return;
        UpdateVolumeFromMouse(e.GetPosition((UIElement)s).X);
    }

    private void Volume_MouseUp(object s, MouseButtonEventArgs e)
    {
        _isDraggingVolume = false;
        ((UIElement)s).ReleaseMouseCapture();
    }

    private void UpdateVolumeFromMouse(double mouseX)
    {
        if (_vm is null) return;
        // The mouse X is divided by the full 68-pixel track width; x = 34 gives 0.5, and the
        // property change redraws the thumb through UpdateVolumeDisplay.
        _vm.Volume = Math.Clamp(mouseX / 68.0, 0, 1);
    }

    // Balance slider drag
    private void Balance_MouseDown(object s, MouseButtonEventArgs e)
    {
        _isDraggingBalance = true;
        ((UIElement)s).CaptureMouse();
        UpdateBalanceFromMouse(e.GetPosition((UIElement)s).X);
        e.Handled = true;
    }

    private void Balance_MouseMove(object s, MouseEventArgs e)
    {
        if (!_isDraggingBalance) return;
        UpdateBalanceFromMouse(e.GetPosition((UIElement)s).X);
    }

    private void Balance_MouseUp(object s, MouseButtonEventArgs e)
    {
        _isDraggingBalance = false;
        ((UIElement)s).ReleaseMouseCapture();
    }

    private void UpdateBalanceFromMouse(double mouseX)
    {
        if (_vm is null) return;
        // Map canvas position to -1..+1
        double localPos = mouseX / 38.0; // 0..1 within track
        // x = 19 on the 38-pixel track gives 0.5, so balance 0; the left edge gives −1 and the
        // right edge +1.
        _vm.Balance = Math.Clamp(localPos * 2.0 - 1.0, -1.0, 1.0);
    }

    // Position bar drag
    private void Pos_MouseDown(object s, MouseButtonEventArgs e)
    {
        _isDraggingPos = true;
        ((UIElement)s).CaptureMouse();
        if (_skin is not null)
            ImgPosThumb.Source = _skin.PosBarThumbPressed;
        e.Handled = true;
    }

    private void Pos_MouseMove(object s, MouseEventArgs e)
    {
        if (!_isDraggingPos) return;
        double mouseX = e.GetPosition((UIElement)s).X;
        // Only the thumb follows the mouse, using the same 248-pixel track and 219-pixel travel as
        // UpdatePositionDisplay.
        double fraction = Math.Clamp(mouseX / 248.0, 0, 1);
        Canvas.SetLeft(ImgPosThumb, fraction * 219.0);
    }

    private void Pos_MouseUp(object s, MouseButtonEventArgs e)
    {
        _isDraggingPos = false;
        ((UIElement)s).ReleaseMouseCapture();
        if (_skin is not null)
            ImgPosThumb.Source = _skin.PosBarThumbNormal;
        // On release the thumb is redrawn from the view model's current position.
        UpdatePositionDisplay();
    }

    // Title bar drag + window docking
    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(SkinCanvas);
        // Title bar is 14 skin units (14 * 1 = 14 device pixels at 96 DPI)
        if (pos.Y <= 14 && pos.X < 240)
        {
            // Only clicks in the top 14 rows and left of x = 240 act on the title bar; a
            // double-click there toggles shade mode instead of dragging.
            if (e.ClickCount == 2)
            {
                ToggleShadeMode();
                return;
            }
            // DragMove returns once the mouse button is released, so the child windows are
            // re-docked once at the drop point.
            DragMove();
            RepositionChildWindows();
        }
    }

    /// <summary>
    /// Keeps the chain main → EQ → playlist stacked at the main window's left edge, skipping any
    /// window that is hidden.
    /// </summary>
    private void RepositionChildWindows()
    {
        // Dock EQ below main window
        if (_eqVisible && _eqWindow is not null && _eqWindow.IsVisible)
        {
            _eqWindow.Left = Left;
            // ActualHeight includes the current scale and shade height, so the EQ sits directly
            // under the visible main window.
            _eqWindow.Top = Top + ActualHeight;
        }

        // Dock Playlist below Eq (or below main if Eq hidden)
        if (_plVisible && _plWindow is not null && _plWindow.IsVisible)
        {
            // With the EQ shown the playlist stacks under it; otherwise it moves up under the main
            // window.
            if (_eqVisible && _eqWindow is not null && _eqWindow.IsVisible)
                _plWindow.Top = _eqWindow.Top + _eqWindow.ActualHeight;
            else
                _plWindow.Top = Top + ActualHeight;
            _plWindow.Left = Left;
        }
    }

    // Keyboard shortcuts
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        switch (e.Key)
        {
            case Key.Space:
            case Key.P:
                _vm.PlayPauseCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Right:
            case Key.N:
                _vm.SkipCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Up:
                // Volume steps by 0.05 and is clamped to 0..1, so twenty presses of Up go from
                // silence to full.
                _vm.Volume = Math.Min(1.0, _vm.Volume + 0.05);
                e.Handled = true;
                break;
            case Key.Down:
                _vm.Volume = Math.Max(0.0, _vm.Volume - 0.05);
                e.Handled = true;
                break;
            case Key.L:
                LoadSkinFromDialog();
                e.Handled = true;
                break;
            // Ctrl must be the only modifier; Ctrl+Shift+W does nothing.
            case Key.W when Keyboard.Modifiers == ModifierKeys.Control:
                ToggleShadeMode();
                e.Handled = true;
                break;
        }
    }

    public void LoadSkinFromDialog()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Load Winamp Skin",
            Filter = "Winamp Skins (*.wsz)|*.wsz|ZIP files (*.zip)|*.zip|All files (*.*)|*.*",
            Multiselect = false
        };

        // The dialog opens in the per-user PandAmp skins folder under AppData when that folder
        // exists; otherwise it uses the dialog's default location.
        var skinsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PandAmp", "Skins");
        if (Directory.Exists(skinsDir))
            dlg.InitialDirectory = skinsDir;

        if (dlg.ShowDialog() == true)
        {
            var newSkin = WinampSkin.LoadFromFile(dlg.FileName);
            // A skin that failed to load is ignored, and the current skin stays in use.
            if (newSkin.IsLoaded)
            {
                ChangeSkin(newSkin);
                // Raised after ChangeSkin so listeners see the new skin already applied.
                SkinChanged?.Invoke(this, dlg.FileName);
            }
        }
    }

    private void BtnEq_Click(object s, MouseButtonEventArgs e)
    {
        ToggleEq();
    }

    private void BtnPl_Click(object s, MouseButtonEventArgs e)
    {
        TogglePl();
    }

    // EQ/PL show/hide
    private void ToggleEq()
    {
        _eqVisible = !_eqVisible;
        if (_skin is not null)
        {
            ImgEqBtn.Source = _eqVisible ? _skin.EqBtnOnNormal : _skin.EqBtnOffNormal;
        }
        if (_eqVisible)
            ShowEqWindow();
        else
            _eqWindow?.Hide();
    }

    private void TogglePl()
    {
        _plVisible = !_plVisible;
        if (_skin is not null)
        {
            ImgPlBtn.Source = _plVisible ? _skin.PlBtnOnNormal : _skin.PlBtnOffNormal;
        }
        if (_plVisible)
            ShowPlWindow();
        else
            _plWindow?.Hide();
    }

    private void ShowEqWindow()
    {
        if (_skin is null) return;

        // Each child window is created once and reused; later calls only rescale, re-dock and show
        // it.
        if (_eqWindow is null)
        {
            _eqWindow = new EqualizerWindow { Owner = this };
            _eqWindow.Initialize(_skin, _vm.Player);
            _eqWindow.SetContextMenu(SkinCanvas.ContextMenu);
            // Closing the EQ by itself is turned into hiding it and switching the EQ button off;
            // once the main window is closing the cancel is skipped so the child can really close.
            _eqWindow.Closing += (_, ce) => { if (!_isClosing) { ce.Cancel = true; _eqWindow.Hide(); _eqVisible = false; if (_skin is not null) ImgEqBtn.Source = _skin.EqBtnOffNormal; } };
        }

        // Scale is reapplied on every show so a window hidden during a size change still matches
        // the main window.
        _eqWindow.SetScale(_doubleSize ? 2.0 : 1.0);
        _eqWindow.Left = Left;
        _eqWindow.Top = Top + ActualHeight;
        _eqWindow.Show();
    }

    private void ShowPlWindow()
    {
        if (_skin is null || _vm is null) return;

        if (_plWindow is null)
        {
            _plWindow = new PlaylistWindow { Owner = this };
            _plWindow.Initialize(_vm, _skin);
            _plWindow.SetContextMenu(SkinCanvas.ContextMenu);
            _plWindow.Closing += (_, ce) => { if (!_isClosing) { ce.Cancel = true; _plWindow.Hide(); _plVisible = false; if (_skin is not null) ImgPlBtn.Source = _skin.PlBtnOffNormal; } };
        }

        _plWindow.SetScale(_doubleSize ? 2.0 : 1.0);
        _plWindow.Left = Left;
        // The playlist docks under the EQ when the EQ is meant to be visible, otherwise under the
        // main window.
        if (_eqVisible && _eqWindow is not null)
            _plWindow.Top = _eqWindow.Top + _eqWindow.ActualHeight;
        else
            _plWindow.Top = Top + ActualHeight;
        _plWindow.Show();
    }

    private void BtnLogo_Click(object s, MouseButtonEventArgs e)
    {
        ShowAboutWindow();
    }

    private void ShowAboutWindow()
    {
        // Shown modally and owned by this window, so input to the player waits until it is closed.
        var dlg = new AboutWindow { Owner = this };
        dlg.ShowDialog();
    }

    // Window closing
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Set first so the child windows' Closing handlers, which run as owned windows close, stop
        // cancelling.
        _isClosing = true;
        _tickerTimer.Stop();
        _visTimer.Stop();
        if (_vm is not null)
            _vm.PropertyChanged -= ViewModel_PropertyChanged;
        // The skin disposed here is the same instance passed to the child windows, so it must not
        // be used after this window closes.
        _skin?.Dispose();
    }
}
