/*
 * Routes two of the player control's events to the MainViewModel in its DataContext: creating a
 * station from a token picked in a modal dialog, and selecting a double-clicked station.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PandAmp.Models;
using PandAmp.ViewModels;

namespace PandAmp.Views;

public partial class PlayerView : UserControl
{
    public PlayerView()
    {
        InitializeComponent();
    }

    private async void BtnAddStation_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return;
        var dlg = new AddStationDialog(vm) { Owner = Window.GetWindow(this) };
        // A station is created only when the dialog returns true and a token was chosen, so
        // cancelling does nothing.
        if (dlg.ShowDialog() == true && dlg.SelectedMusicToken != null)
            await vm.CreateStationFromTokenAsync(dlg.SelectedMusicToken);
    }

    private void LstStations_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm && LstStations.SelectedItem is Station station)
            vm.SelectStationCommand.Execute(station);
    }
}
