/*
 * Settings dialog bound to a SettingsViewModel. It starts loading the settings asynchronously once
 * the window has loaded. Whenever the view model asks for the error list, it opens a new modal
 * error list window owned by this dialog.
 */
using System.Windows;
using System.Windows.Controls;
using Sollato.Core.ViewModels;

namespace Sollato.App;

public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _viewModel;
    private readonly Func<ErrorListWindow> _errorListWindowFactory;

    public SettingsWindow(SettingsViewModel viewModel, Func<ErrorListWindow> errorListWindowFactory)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _errorListWindowFactory = errorListWindowFactory;
        DataContext = viewModel;

        // Loading waits for the Loaded event, so the controls are already bound when LoadAsync
        // fills the view model.
        Loaded += async (_, _) => await _viewModel.LoadAsync();

        _viewModel.OpenErrorListRequested += OnOpenErrorListRequested;
    }

    private void OnOpenErrorListRequested()
    {
        var errorWindow = _errorListWindowFactory();
        errorWindow.Owner = this;
        errorWindow.ShowDialog();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
