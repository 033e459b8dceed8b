/*
 * Holds one named URL and the outcome of checking it (available, warning, status text) as bindable
 * properties that notify on every assignment.
 */
namespace LanteRix.ViewModels
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;


    public class UrlCheckItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Text fields start as empty strings rather than null, so bindings read a value before
        /// anything is set.
        /// </summary>
        private string _name = string.Empty;
        private string _url = string.Empty;
        private bool _isAvailable;
        private bool _isWarning;
        private string _statusText = string.Empty;

        /// <summary>
        /// Each setter raises PropertyChanged even when the new value equals the old one;
        /// CallerMemberName supplies the property name.
        /// </summary>
        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
        public string Url { get => _url; set { _url = value; OnPropertyChanged(); } }
        public bool IsAvailable { get => _isAvailable; set { _isAvailable = value; OnPropertyChanged(); } }
        public bool IsWarning { get => _isWarning; set { _isWarning = value; OnPropertyChanged(); } }
        public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The null-conditional invoke makes a set with no subscribers do nothing.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
