using System.Windows;

namespace UI
{
    /// <summary>
    /// Asks whether to quit the app; ShowDialog returns true for Yes.
    /// </summary>
    public class ExitDialog : YesNoDialog
    {
        public ExitDialog() : base($"Do you want to quit {Application.Current.Resources["UI.ProjectName"]}?")
        {
            Title = "Quit";
        }
    }
}
