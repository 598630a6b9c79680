using System.Windows;
using RadBurn.Models;

namespace RadBurn;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        BurnParameters? parameters = null;

        // Without a first argument that parses as an absolute URI, the window opens with null
        // parameters and shows "no study loaded".
        if (e.Args.Length > 0 &&
            Uri.TryCreate(e.Args[0], UriKind.Absolute, out var uri))
        {
            parameters = BurnParameters.TryParse(uri);
        }

        var main = new MainWindow(parameters);
        MainWindow = main;
        main.Show();
    }
}
