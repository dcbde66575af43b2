/*
 * Page shown while Luna is being set up. It draws the setup progress bar, a Retina caption and a
 * button that turns Retina off. The owning window pushes state into it through RetinaIsRequested
 * and UpdateProgress, and the button writes its choice back through the settings reference.
 */
using System.Windows;
using System.Windows.Controls;
using UI.Interfaces;

namespace UI.Luna
{
    /// <summary>
    /// Interaction logic for ConfiguringPage.xaml
    /// </summary>
    public partial class ConfiguringPage : Page
    {
        private ILuna LunaRef { get; }
        private ISettings SettingsRef { get; }

        public ConfiguringPage(ISettings settings, ILuna luna)
        {
            LunaRef = luna;
            SettingsRef = settings;
            InitializeComponent();
        }

        /// <summary>
        /// Write-only switch. True shows the caption and the disable button; false blanks the
        /// caption and collapses the button so it takes no layout space.
        /// </summary>
        public bool RetinaIsRequested
        {
            set
            {
                if (value)
                {
                    RequestedRetinaText.Text = "in Retina mode";
                    DisableRetinaBtn.Visibility = Visibility.Visible;
                }
                else
                {
                    RequestedRetinaText.Text = "";
                    DisableRetinaBtn.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The input is scaled by 98, so a progress of 0.5 sets the bar to 49 and a full 1.0 sets
        /// it to 98.
        /// </summary>
        public void UpdateProgress(float progress)
        {
            // Leave something to the final steps
            SetupProgress.Value = progress * 98;
        }

        /// <summary>
        /// Hides the Retina caption and button at once, then stores the disabled choice in
        /// settings.
        /// </summary>
        private void DisableRetina_Click(object sender, RoutedEventArgs e)
        {
            RetinaIsRequested = false;
            SettingsRef.LunaSetRetinaEnabled(false);
        }
    }
}
