/*
 * Modal dialog that searches through the main view model and lets the user pick an artist or a
 * song from the results. DoSearch trims the query, disables searching while it awaits the result,
 * and flattens the result into one list with artists first, then songs. The Create button and a
 * double-click both accept the selected row: they copy its music token into SelectedMusicToken and
 * set DialogResult to true, so a caller reads the token only after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PandAmp.ViewModels;

namespace PandAmp.Views;

public partial class AddStationDialog : Window
{
    private readonly MainViewModel _vm;

    public string? SelectedMusicToken { get; private set; }

    public AddStationDialog(MainViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        // Create can be pressed only while a result row is selected.
        LstResults.SelectionChanged += (_, _) => BtnCreate.IsEnabled = LstResults.SelectedItem is SearchItemViewModel;
    }

    private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && BtnSearch.IsEnabled)
            DoSearch();
    }

    private void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        DoSearch();
    }

    /// <summary>
    /// async void, so the catch turns any search failure into a status message, and the finally
    /// re-enables Search on every exit, including both early returns.
    /// </summary>
    private async void DoSearch()
    {
        var query = TxtSearch.Text.Trim();
        if (string.IsNullOrEmpty(query))
            return;

        TxtStatus.Text = "Searching...";
        TxtStatus.Visibility = Visibility.Visible;
        LstResults.ItemsSource = null;
        // Search stays disabled until this request finishes, and Enter in the text box waits for
        // it as well, so searches never overlap.
        BtnSearch.IsEnabled = false;

        try
        {
            var result = await _vm.SearchAsync(query);
            // A null result and a result with no artists or songs show the same message.
            if (result is null)
            {
                TxtStatus.Text = "No results found.";
                return;
            }

            var items = new List<SearchItemViewModel>();

            // Artists get their name as the display text and songs get "song - artist", each
            // tagged with a type label for the list.
            foreach (var artist in result.Artists)
                items.Add(new SearchItemViewModel(artist.ArtistName, "Artist", artist.MusicToken));

            foreach (var song in result.Songs)
                items.Add(new SearchItemViewModel($"{song.SongName} - {song.ArtistName}", "Song", song.MusicToken));

            if (items.Count == 0)
            {
                TxtStatus.Text = "No results found.";
                return;
            }

            TxtStatus.Visibility = Visibility.Collapsed;
            LstResults.ItemsSource = items;
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Search error: {ex.Message}";
        }
        finally
        {
            BtnSearch.IsEnabled = true;
        }
    }

    private void BtnCreate_Click(object sender, RoutedEventArgs e)
    {
        if (LstResults.SelectedItem is SearchItemViewModel item)
        {
            // The token is stored before DialogResult is set, so it is there as soon as ShowDialog
            // returns.
            SelectedMusicToken = item.MusicToken;
            DialogResult = true;
            Close();
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void LstResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Same acceptance path as the Create button, reached without pressing it.
        if (LstResults.SelectedItem is SearchItemViewModel item)
        {
            SelectedMusicToken = item.MusicToken;
            DialogResult = true;
            Close();
        }
    }
}

/// <summary>
/// Read-only row for the results list; in this dialog TypeLabel is "Artist" or "Song" and
/// MusicToken is what the dialog hands back.
/// </summary>
public class SearchItemViewModel
{
    public string DisplayName { get; }
    public string TypeLabel { get; }
    public string MusicToken { get; }

    public SearchItemViewModel(string displayName, string typeLabel, string musicToken)
    {
        DisplayName = displayName;
        TypeLabel = typeLabel;
        MusicToken = musicToken;
    }
}
