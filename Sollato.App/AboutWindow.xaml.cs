/*
 * Hosts the About dialog, binding it to an injected AboutViewModel and closing it when its close
 * button is clicked.
 */
using Sollato.Core.ViewModels;

namespace Sollato.App;

public partial class AboutWindow : System.Windows.Window
{
    public AboutWindow(AboutViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }
}
