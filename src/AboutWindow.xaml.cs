/*
 * Shows a credits list that scrolls upward in an endless loop inside a canvas. The constructor
 * builds one text line per credits entry, and the Loaded handler measures the stacked lines and
 * places them just below the canvas's bottom edge before starting the timer. Each tick moves the
 * panel up a fixed step and puts it back below the canvas once it has fully passed the top.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PandAmp.Views;

public partial class AboutWindow : Window
{
    /// <summary>
    /// The heading entry is matched by its text in BuildCreditsContent to get the larger bold green
    /// style, and each empty string becomes a blank spacer row.
    /// </summary>
    private static readonly string[] CreditsLines =
    [
        "Greetz",
        "",
        "community.example, Group Alpha, The Lounge, WebTV, Chatline, Group Beta",
        "",
        "Nimbus <3",
        "Quartz",
        "Pebble",
        "Tinsel",
        "Rook42",
        "Lumen",
        "Cobalt",
        "Willow",
        "Orbit",
        "Marble",
        "Harbor",
        "Juniper",
        "Vesper",
        "Sable"
    ];

    private readonly DispatcherTimer _scrollTimer;
    private double _scrollOffset;
    private double _creditsHeight;

    public AboutWindow()
    {
        InitializeComponent();

        BuildCreditsContent();

        // 0.7 units every 40 ms scrolls about 17.5 units per second.
        _scrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        _scrollTimer.Tick += ScrollTimer_Tick;

        Loaded += (_, _) =>
        {
            // Fixing the panel width to the canvas lets the centred, wrapping lines wrap inside
            // the canvas; without it a Canvas gives its child unlimited width. The layout is
            // redone before the height is read, so it counts the wrapped lines.
            CreditsPanel.Width = ScrollCanvas.ActualWidth;
            CreditsPanel.UpdateLayout();
            _creditsHeight = CreditsPanel.ActualHeight;
            _scrollOffset = ScrollCanvas.ActualHeight;
            Canvas.SetTop(CreditsPanel, _scrollOffset);
            _scrollTimer.Start();
        };

        // Stopping on Closed ends the scrolling together with the window.
        Closed += (_, _) => _scrollTimer.Stop();
    }

    private void BuildCreditsContent()
    {
        foreach (var line in CreditsLines)
        {
            var tb = new TextBlock
            {
                Text = line,
                Foreground = line == "Greetz"
                    ? new SolidColorBrush(Color.FromRgb(0, 255, 65))
                    : Brushes.LightGray,
                FontSize = line == "Greetz" ? 16 : 13,
                FontWeight = line == "Greetz" ? FontWeights.Bold : FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(8, 2, 8, 2),
                TextWrapping = TextWrapping.Wrap
            };
            CreditsPanel.Children.Add(tb);
        }
    }

    private void ScrollTimer_Tick(object? sender, EventArgs e)
    {
        _scrollOffset -= 0.7;

        // The panel top at minus its height puts its bottom edge at the canvas top, so it wraps
        // only when fully out of view; with height 300 and canvas height 200, offsets below -300
        // restart at 200.
        if (_scrollOffset < -_creditsHeight)
        {
            _scrollOffset = ScrollCanvas.ActualHeight;
        }

        Canvas.SetTop(CreditsPanel, _scrollOffset);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
