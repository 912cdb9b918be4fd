using System.Windows;
using PandAmp.ViewModels;
using PandAmp.Views;

namespace PandAmp;

public partial class App : Application
{
    private MainViewModel? _viewModel;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        _viewModel = new MainViewModel();
        new MainWindow(_viewModel).Show();

        // The password is saved only while remember me is on, so then the login runs at once.
        if (_viewModel.RememberMe)
            _viewModel.LoginCommand.Execute(null);
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        // Disposing the view model saves the settings.
        _viewModel?.Dispose();
    }
}
