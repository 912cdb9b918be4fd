/*
 * Code-behind for the station list window. Initialize binds the window to the shared view model
 * and paints the list in the skin's playlist colours, and ChangeSkin repaints it after a skin
 * swap. A double click runs the view model's station selection command for the chosen station.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PandAmp.Models;
using PandAmp.Skins;
using PandAmp.ViewModels;

namespace PandAmp.Views;

public partial class PlaylistWindow : Window
{
    private MainViewModel? _vm;

    public PlaylistWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// In skin mode this list is the only place to choose a station.
    /// </summary>
    public void Initialize(MainViewModel viewModel, WinampSkin skin)
    {
        _vm = viewModel;
        DataContext = viewModel;
        ApplySkin(skin);
    }

    public void ChangeSkin(WinampSkin newSkin)
    {
        ApplySkin(newSkin);
    }

    public void SetContextMenu(ContextMenu menu)
    {
        PlCanvas.ContextMenu = menu;
    }

    public void SetScale(double scale)
    {
        WindowScale.ScaleX = scale;
        WindowScale.ScaleY = scale;
    }

    private void ApplySkin(WinampSkin skin)
    {
        LstStations.Foreground = new SolidColorBrush(skin.PlaylistNormal);
        LstStations.Background = new SolidColorBrush(skin.PlaylistNormalBg);
        // The selected background is stored as a resource under the key SelectedBackground instead
        // of being set as a property of the list.
        LstStations.Resources["SelectedBackground"] = new SolidColorBrush(skin.PlaylistSelectedBg);
    }

    private void LstStations_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Before Initialize, _vm is null and a double click does nothing; the click is also
        // ignored when the selected item is not a Station.
        if (_vm is not null && LstStations.SelectedItem is Station station)
            _vm.SelectStationCommand.Execute(station);
    }
}
