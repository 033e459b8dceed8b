/*
 * Serves one lazily created shared instance that looks up embedded Strings resources in a
 * selectable culture and notifies listeners when that culture changes.
 */
using System.Resources;
using System.Globalization;
using System.ComponentModel;

namespace LanteRix.Resources;

public class LocalizationManager : INotifyPropertyChanged
{
    private static readonly Lazy<LocalizationManager> _instance = new Lazy<LocalizationManager>(() => new LocalizationManager());
    public static LocalizationManager Instance => _instance.Value;

    private readonly ResourceManager _resourceManager;
    private CultureInfo _currentCulture;

    private LocalizationManager()
    {
        _resourceManager = new ResourceManager("LanteRix.Resources.Strings", typeof(LocalizationManager).Assembly);
        // Default to Slovak
        _currentCulture = new CultureInfo("sk");
    }

    /// <summary>
    /// Returns the key itself when no resource matches, so a missing entry displays its key rather
    /// than null.
    /// </summary>
    public string this[string key] => _resourceManager.GetString(key, _currentCulture) ?? key;

    public CultureInfo CurrentCulture
    {
        get => _currentCulture;
        set
        {
            // Comparing names skips the notification when an equal culture is set again.
            if (_currentCulture.Name != value.Name)
            {
                _currentCulture = value;
                // "Item[]" signals that every indexer value may have changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }
    }

    public void SetLanguage(string cultureName) => CurrentCulture = new CultureInfo(cultureName);

    public event PropertyChangedEventHandler? PropertyChanged;
}
