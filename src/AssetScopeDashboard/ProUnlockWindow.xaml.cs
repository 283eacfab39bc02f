/*
 * Dialog that takes a pasted license key and passes it to ProManager.TryActivateFromKey. The
 * Activate button is enabled only while the box holds non-whitespace text. A failed activation
 * shows the returned error in red and keeps the dialog open. Success confirms with a message box
 * and closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;

namespace AssetScopeDashboard
{
    public partial class ProUnlockWindow : Window
    {
        public ProUnlockWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            KeyBox.Focus();
            KeyBox.SelectAll();
            RefreshActivateEnabled();
        }

        private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Editing the key clears any earlier error and resets the status colour to neutral
            // gray.
            StatusText.Text = "";
            StatusText.Foreground = System.Windows.Media.Brushes.DimGray;
            RefreshActivateEnabled();
        }

        private void RefreshActivateEnabled()
        {
            var hasKey = !string.IsNullOrWhiteSpace(KeyBox.Text);
            ActivateBtn.IsEnabled = hasKey;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            var key = KeyBox.Text?.Trim() ?? "";

            if (!ProManager.TryActivateFromKey(key, out var err))
            {
                StatusText.Text = err;
                StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                return;
            }

            MessageBox.Show(this, "Pro unlocked ✅", "AssetScope", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
    }
}
