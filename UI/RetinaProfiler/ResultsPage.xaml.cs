/*
 * Shows the Retina profiling result: the measured frame rate, in green when supported and red
 * otherwise, with a matching verdict sentence.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UI.Interfaces;

namespace UI.RetinaProfiler
{
    /// <summary>
    /// Interaction logic for ResultsPage.xaml
    /// </summary>
    public partial class ResultsPage : Page
    {
        public ResultsPage(int fps, bool supported)
        {
            InitializeComponent();
            Verdict.Text = $"Your system is {(supported ? "" : "not ")}fast enough to support Retina display";
            Result.Text = fps.ToString();
            Result.Foreground = new SolidColorBrush(supported ? Colors.Green : Colors.Red);
        }
    }
}
