/*
 * Main window bound to a MainViewModel. It turns the view model's settings and about requests into
 * modal child windows made by injected factories, so each request gets a new window instance. A
 * double-click on the results list runs the search view model's open-file command.
 */
using System.Windows;
using System.Windows.Input;
using Sollato.Core.ViewModels;

namespace Sollato.App;

public partial class MainWindow : Window
{
    private readonly Func<SettingsWindow> _settingsWindowFactory;
    private readonly Func<AboutWindow> _aboutWindowFactory;

    public MainWindow(MainViewModel viewModel, Func<SettingsWindow> settingsWindowFactory, Func<AboutWindow> aboutWindowFactory)
    {
        InitializeComponent();
        _settingsWindowFactory = settingsWindowFactory;
        _aboutWindowFactory = aboutWindowFactory;
        DataContext = viewModel;

        viewModel.OpenSettingsRequested += OnOpenSettingsRequested;
        viewModel.OpenAboutRequested += OnOpenAboutRequested;
    }

    private void OnOpenSettingsRequested()
    {
        var settingsWindow = _settingsWindowFactory();
        // With the main window as Owner, the modal dialog stays above it and is minimized with it.
        settingsWindow.Owner = this;
        settingsWindow.ShowDialog();
    }

    private void OnOpenAboutRequested()
    {
        var aboutWindow = _aboutWindowFactory();
        aboutWindow.Owner = this;
        aboutWindow.ShowDialog();
    }

    private void ResultsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with nothing selected is ignored. The command then receives the view
        // model's SelectedResult, not the ListBox item, and it runs only when CanExecute allows.
        if (sender is System.Windows.Controls.ListBox listBox && listBox.SelectedItem != null)
        {
            if (DataContext is MainViewModel viewModel &&
                viewModel.Search.OpenFileCommand.CanExecute(viewModel.Search.SelectedResult))
            {
                viewModel.Search.OpenFileCommand.Execute(viewModel.Search.SelectedResult);
            }
        }
    }
}
