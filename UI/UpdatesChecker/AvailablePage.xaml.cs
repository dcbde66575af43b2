/*
 * Page offering an available update; each button raises Resolved with the user's choice, and the
 * page takes no other action.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UI.UpdatesChecker
{
    /// <summary>
    /// Interaction logic for AvailablePage.xaml
    /// </summary>
    public partial class AvailablePage : Page
    {

        /// <summary>
        /// Raised with true for Install and false for Not now.
        /// </summary>
        public event EventHandler<bool> Resolved;

        public AvailablePage()
        {
            InitializeComponent();
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            Resolved?.Invoke(this, true);
        }

        private void NotNow_Click(object sender, RoutedEventArgs e)
        {
            Resolved?.Invoke(this, false);
        }
    }
}
