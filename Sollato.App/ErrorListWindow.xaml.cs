/*
 * Shows the error list bound to an injected ErrorListViewModel and refreshes it asynchronously
 * each time the window finishes loading; the close button simply closes the window.
 */
using Sollato.Core.ViewModels;

namespace Sollato.App;

public partial class ErrorListWindow : System.Windows.Window
{
    private readonly ErrorListViewModel _viewModel;

    public ErrorListWindow(ErrorListViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += async (_, _) => await _viewModel.RefreshAsync();
    }

    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }
}
