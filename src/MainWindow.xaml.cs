using System.Windows;
using PandAmp.Helpers;
using PandAmp.Skins;
using PandAmp.ViewModels;

namespace PandAmp.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = viewModel;
        // A PasswordBox can't bind, so the password is copied in here and out on every change.
        TxtPassword.Password = viewModel.Password;
    }

    private void TxtPassword_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.Password = TxtPassword.Password;
    }

    private void BtnSkinMode_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        var skin = WinampSkin.LoadFromFile(SettingsManager.Load().SkinPath ?? string.Empty);
        var skinWindow = new WinampWindow();
        skinWindow.Initialize(_vm, skin);
        // The path is stored the way the view model stores its own fields, so the other settings
        // keep their values.
        skinWindow.SkinChanged += (_, path) =>
        {
            var settings = SettingsManager.Load();
            settings.SkinPath = path;
            SettingsManager.Save(settings);
        };
        skinWindow.ExitSkinModeRequested += (_, _) => Show();
        skinWindow.Show();

        // With no skin chosen yet the user picks one.
        if (!skin.IsLoaded)
            skinWindow.LoadSkinFromDialog();
    }
}
