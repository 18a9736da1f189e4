/*
 * A dialog that shows the message its constructor takes, with one button that closes it. Tools
 * shows it through MessageBox.
 */
using System.Windows;

namespace VelvaRix.App;

public partial class ErrorMessageBox : Window
{
    public ErrorMessageBox(string message)
    {
        InitializeComponent();
        txtMessage.Text = message;
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
