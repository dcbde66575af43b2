/*
 * A page that shows and changes two settings exposed by ILuna: the arrangement (left, right or
 * custom) and whether retina is enabled. Clicks go to LunaRef or SettingsRef, or open the system
 * display settings for the custom choice. The page never restyles itself on a click; it waits for
 * LunaRef's events, which run UpdateUI on the dispatcher. UpdateUI gives the active choice the
 * active brushes and a colorizer on its template icon, and gives the rest the regular ones. The
 * icons are found on Loaded, so UpdateUI depends on Loaded having run.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using UI.Effects;
using UI.Interfaces;
using Brushes = System.Windows.Media.Brushes;

namespace UI.Luna
{
    public partial class SettingsPage : Page
    {
        /// <summary>
        /// Static, so the brushes are read from the application's resources once, when the class is
        /// first used; Application.Current must already hold these keys as SolidColorBrush values.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush RegularContentBrush = 
            (System.Windows.Media.SolidColorBrush)Application.Current.Resources["UI.Luna.SettingsRegularContentBrush"];
        private static readonly System.Windows.Media.SolidColorBrush RegularFillBrush = 
            (System.Windows.Media.SolidColorBrush)Application.Current.Resources["UI.Luna.SettingsRegularFillBrush"];
        private static readonly System.Windows.Media.SolidColorBrush ActiveContentBrush = 
            (System.Windows.Media.SolidColorBrush)Application.Current.Resources["UI.Luna.SettingsActiveContentBrush"];
        private static readonly System.Windows.Media.SolidColorBrush ActiveFillBrush = 
            (System.Windows.Media.SolidColorBrush)Application.Current.Resources["UI.Luna.SettingsActiveFillBrush"];

        /// <summary>
        /// Each page gets its own colorizers, whose Color is copied from the brushes once, so later
        /// changes to those brushes don't reach the icons.
        /// </summary>
        private readonly ColorizeEffect RegularContentColorizer = new()
        {
            NewColor = RegularContentBrush.Color
        };

        private readonly ColorizeEffect ActiveContentColorizer = new()
        {
            NewColor = ActiveContentBrush.Color
        };

        /// <summary>
        /// Each icon is the element with this name inside its button's template.
        /// </summary>
        private string IconTemplateName { get; } = "Icon";
        /// <summary>
        /// Null until Loaded fills it, and null if the template has no Image of that name.
        /// </summary>
        private Image LeftArrangementIcon { get; set; }
        private Image RightArrangementIcon { get; set; }
        private Image CustomArrangementIcon { get; set; }
        private Image RetinaDisabledIcon { get; set; }
        private Image RetinaEnabledIcon { get; set; }

        /// <summary>
        /// Supplies the arrangement and retina state that UpdateUI shows, and raises the change
        /// events that trigger redraws.
        /// </summary>
        private ILuna LunaRef { get; }
        private ISettings SettingsRef { get; }

        public SettingsPage(ISettings settings, ILuna luna)
        {
            LunaRef = luna;
            SettingsRef = settings;
            Loaded += SettingsPage_Loaded;
            Unloaded += SettingsPage_Unloaded;
            InitializeComponent();
        }

        private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Template.FindName works only on an applied template, which the buttons normally have
            // by Loaded but not in the constructor.
            LeftArrangementIcon = LeftArrangementButton.Template.FindName(IconTemplateName, LeftArrangementButton) as Image;
            RightArrangementIcon = RightArrangementButton.Template.FindName(IconTemplateName, RightArrangementButton) as Image;
            CustomArrangementIcon = CustomArrangementButton.Template.FindName(IconTemplateName, CustomArrangementButton) as Image;
            RetinaDisabledIcon = RetinaDisabledButton.Template.FindName(IconTemplateName, RetinaDisabledButton) as Image;
            RetinaEnabledIcon = RetinaEnabledButton.Template.FindName(IconTemplateName, RetinaEnabledButton) as Image;

            if (LunaRef is not null)
            {
                // These handlers are added on every Loaded and removed on Unloaded, so a page
                // that is unloaded and loaded again receives each event once.
                LunaRef.RetinaEnabled += LunaRef_RetinaEnabled;
                LunaRef.ArrangementChanged += LunaRef_ArrangementChanged;
            }
            // Draws the current state once, since the events report only later changes.
            UpdateUI();
        }

        /// <summary>
        /// Detaching keeps LunaRef, which may outlive the page, from holding on to it through these
        /// delegates.
        /// </summary>
        private void SettingsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            if (LunaRef is not null)
            {
                LunaRef.RetinaEnabled -= LunaRef_RetinaEnabled;
                LunaRef.ArrangementChanged -= LunaRef_ArrangementChanged;
            }
        }

        private void LunaRef_ArrangementChanged(object sender, LunaArrangement e)
        {
            // Invoke runs UpdateUI on the page's thread even when the event comes from another
            // thread, and blocks the raising thread until UpdateUI finishes.
            Dispatcher.Invoke(() =>
            {
                UpdateUI();
            });
        }

        /// <summary>
        /// The bool argument is ignored because UpdateUI reads IsRetinaEnabled again.
        /// </summary>
        private void LunaRef_RetinaEnabled(object sender, bool e)
        {
            Dispatcher.Invoke(() =>
            {
                UpdateUI();
            });
        }

        /// <summary>
        /// Only opens the Windows display settings; the arrangement itself is not changed here.
        /// </summary>
        private void CustomClick(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe", "ms-settings:display");
        }

        /// <summary>
        /// Goes through SettingsRef, not LunaRef; the buttons change look only when LunaRef later
        /// raises RetinaEnabled.
        /// </summary>
        private void RetinaEnabled_Click(object sender, RoutedEventArgs e)
        {
            SettingsRef.LunaSetRetinaEnabled(true);
        }

        private void RetinaDisabled_Click(object sender, RoutedEventArgs e)
        {
            SettingsRef.LunaSetRetinaEnabled(false);
        }

        private void LeftArrangementButton_Click(object sender, RoutedEventArgs e)
        {
            // The highlight moves only when LunaRef then raises ArrangementChanged.
            LunaRef.MoveLunaLeft();
        }

        private void RightArrangementButton_Click(object sender, RoutedEventArgs e)
        {
            LunaRef.MoveLunaRight();
        }

        private void UpdateUI()
        {
            // For Left or Right, exactly one arrangement button is active. Custom shows all three
            // as regular, so the custom button never gets the active look. Any other value leaves
            // the previous look in place.
            switch (LunaRef.Arrangement)
            {
                case LunaArrangement.Left:
                    LeftArrangementButton.Background = ActiveFillBrush;
                    LeftArrangementButton.Foreground = ActiveContentBrush;
                    LeftArrangementIcon.Effect = ActiveContentColorizer;
                    // Chained assignments give both other buttons the same brush, so with Left
                    // active, Right and Custom both get the regular fill.
                    RightArrangementButton.Background = CustomArrangementButton.Background = RegularFillBrush;
                    RightArrangementButton.Foreground = CustomArrangementButton.Foreground = RegularContentBrush;
                    RightArrangementIcon.Effect = CustomArrangementIcon.Effect = RegularContentColorizer;
                    break;
                case LunaArrangement.Right:
                    RightArrangementButton.Background = ActiveFillBrush;
                    RightArrangementButton.Foreground = ActiveContentBrush;
                    RightArrangementIcon.Effect = ActiveContentColorizer;
                    LeftArrangementButton.Background = CustomArrangementButton.Background = RegularFillBrush;
                    LeftArrangementButton.Foreground = CustomArrangementButton.Foreground = RegularContentBrush;
                    LeftArrangementIcon.Effect = CustomArrangementIcon.Effect = RegularContentColorizer;
                    break;
                case LunaArrangement.Custom:
                    CustomArrangementButton.Background = LeftArrangementButton.Background = RightArrangementButton.Background = RegularFillBrush;
                    CustomArrangementButton.Foreground = LeftArrangementButton.Foreground = RightArrangementButton.Foreground = RegularContentBrush;
                    CustomArrangementIcon.Effect = LeftArrangementIcon.Effect = RightArrangementIcon.Effect = RegularContentColorizer;
                    break;
                default:
                    break;
            }

            // The two retina buttons always show opposite states: one active and one regular.
            if (LunaRef.IsRetinaEnabled)
            {
                RetinaDisabledButton.Background = RegularFillBrush;
                RetinaDisabledButton.Foreground = RegularContentBrush;
                RetinaDisabledIcon.Effect = RegularContentColorizer;
                RetinaEnabledButton.Background = ActiveFillBrush;
                RetinaEnabledButton.Foreground = ActiveContentBrush;
                RetinaEnabledIcon.Effect = ActiveContentColorizer;
            }
            else
            {
                RetinaDisabledButton.Background = ActiveFillBrush;
                RetinaDisabledButton.Foreground = ActiveContentBrush;
                RetinaDisabledIcon.Effect = ActiveContentColorizer;
                RetinaEnabledButton.Background = RegularFillBrush;
                RetinaEnabledButton.Foreground = RegularContentBrush;
                RetinaEnabledIcon.Effect = RegularContentColorizer;
            }
        }
    }
}
