using System.Security.Principal;
using System.Windows;
using LanteRix.Resources;
using LanteRix.Services;

namespace LanteRix;

public partial class App : Application
{
    /// <summary>Prepínač z príkazového riadka, kontrola administrátorských práv a hlavné okno.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        AdvancedMode.ReadFrom(e.Args);

        // Inštalátor zakladá služby, mení IIS, firewall a úložisko certifikátov – bez administrátora nejde.
        if (!IsAdministrator())
        {
            MessageBox.Show(LocalizationManager.Instance["Error_AdminRequired"], "LORRILIO API",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
