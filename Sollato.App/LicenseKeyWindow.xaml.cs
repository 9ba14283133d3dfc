/*
 * Modal dialog that compares the trimmed input with a fixed constant. A match sets IsVerified and
 * closes the dialog with true. A mismatch shows the error text and reselects the input, and Exit
 * closes the dialog with false.
 */
using System.Windows;

namespace Sollato.App;

public partial class LicenseKeyWindow : Window
{
    private const string FixedLicenseKey = "LICENSE-KEY-PLACEHOLDER";

    public bool IsVerified { get; private set; }

    public LicenseKeyWindow()
    {
        InitializeComponent();

        Loaded += (_, _) => LicenseKeyTextBox.Focus();
    }

    private void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        string entered = LicenseKeyTextBox.Text.Trim();

        if (entered == FixedLicenseKey)
        {
            IsVerified = true;
            // Assigning DialogResult closes a window opened with ShowDialog and returns this value
            // to the caller.
            DialogResult = true;
            return;
        }

        ErrorMessageTextBlock.Visibility = Visibility.Visible;
        LicenseKeyTextBox.SelectAll();
        LicenseKeyTextBox.Focus();
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
