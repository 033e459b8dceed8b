using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanteRix.ViewModels;

namespace LanteRix;

/// <summary>Proxy pre odchádzajúce spojenia inštalátora. Polia sa zapisujú priamo do nastavení;
/// pri zatvorení sa adresa s prihlásením v sebe rozdelí do polí.</summary>
public partial class ProxyWindow : Window
{
    private readonly MainViewModel _viewModel;

    public ProxyWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        ProxyPasswordBox.Password = viewModel.Settings.ProxyPassword;
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
        => _viewModel.Settings.ProxyPassword = ProxyPasswordBox.Password;

    private void OnOkClick(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Rozpísané pole (Enter, krížik) sa do nastavení dostane až pri strate fokusu – tu sa zapíše hneď.
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        _viewModel.NormalizeTypedProxy();
        base.OnClosing(e);
    }
}
