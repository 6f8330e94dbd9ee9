/*
 * Shows an About dialog that binds to its own version and website properties, closes on OK, and
 * opens clicked hyperlinks through the OS shell.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace WpfApp1;

public partial class AboutWindow : Window
{
    public string VersionText { get; }
    public string WebsiteUrl { get; }
    public Uri WebsiteUri { get; }

    public AboutWindow()
    {
        InitializeComponent();

        WebsiteUrl = "https://vendor.example";
        WebsiteUri = new Uri(WebsiteUrl);
        // Uses the executing assembly's version and falls back to "unknown" when it has none.
        VersionText = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        // The properties are get-only and raise no change notifications, so they are filled in
        // before the window binds to itself.
        DataContext = this;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the URI to its default handler rather than starting it as a
        // program, and Handled keeps WPF from navigating on its own.
        var psi = new ProcessStartInfo(e.Uri.AbsoluteUri)
        {
            UseShellExecute = true
        };

        Process.Start(psi);
        e.Handled = true;
    }
}
