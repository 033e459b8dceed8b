/*
 * Main window of the installer, bound to a MainViewModel. Password boxes cannot bind, so each
 * box's Tag names a string property of InstallSettings, which is read and written by reflection in
 * both directions. Typing goes into the settings, and a change in the settings is copied back into
 * the matching box on the dispatcher. During an installation the window closes only through a
 * successful cancellation; otherwise it closes after a confirmed exit.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using LanteRix.Models;
using LanteRix.ViewModels;

namespace LanteRix;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;

        // PasswordBox sa viazať nedá – heslá doplnené detekciou alebo importom sa do polí prepisujú odtiaľto.
        _viewModel.Settings.PropertyChanged += (_, e) => Dispatcher.Invoke(() => ShowPasswords(e.PropertyName));
        // PropertyChanged reports only later changes, so passing null fills every box once with
        // the current values.
        ShowPasswords(null);
    }

    /// <summary>
    /// Each Tag must name an existing string property of InstallSettings, because GetProperty's
    /// result is dereferenced without a check.
    /// </summary>
    private PasswordBox[] PasswordBoxes => [DlPasswordBox, ApiPasswordBox, ConfigApiPasswordBox, PfxPasswordBox];

    /// <summary>Heslo z poľa do nastavení; vlastnosť nastavení nesie pole v <c>Tag</c>.</summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        var property = typeof(InstallSettings).GetProperty((string)box.Tag)!;
        // Only a differing value is written, so a password copied in from the settings is not set
        // on them again.
        if (!string.Equals((string?)property.GetValue(_viewModel.Settings), box.Password, StringComparison.Ordinal))
            property.SetValue(_viewModel.Settings, box.Password);
    }

    private void ShowPasswords(string? propertyName)
    {
        foreach (var box in PasswordBoxes.Where(x => propertyName is null || (string)x.Tag == propertyName))
        {
            // A null setting shows as an empty box.
            var value = (string?)typeof(InstallSettings).GetProperty((string)box.Tag)!.GetValue(_viewModel.Settings) ?? string.Empty;
            if (box.Password != value)
                box.Password = value;
        }
    }

    private void OnLogTextChanged(object sender, TextChangedEventArgs e) => ((TextBox)sender).ScrollToEnd();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>Počas inštalácie sa zatvára len so zrušením inštalácie – a len vtedy, keď sa ešte zrušiť dá.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        if (_viewModel.IsInstalling)
        {
            if (!_viewModel.CanCancelInstall)
            {
                MessageBox.Show(this, _viewModel.CannotCancelMessage, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
                return;
            }

            if (MessageBox.Show(this, _viewModel.Loc["Confirm_CancelInstall"], "LORRILIO API",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            // Medzičasom mohla inštalácia prejsť do fázy, ktorá sa zrušiť nedá.
            if (!_viewModel.CancelInstall())
            {
                // This runs when CancelInstall refused the cancellation, and the window stays open
                // with the same message as above.
                MessageBox.Show(this, _viewModel.CannotCancelMessage, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
            }

            return;
        }

        if (MessageBox.Show(this, _viewModel.Loc["Confirm_Exit"], "LORRILIO API",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            e.Cancel = true;
    }
}
