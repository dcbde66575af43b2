/*
 * Code-behind for two message pages and a yes/no dialog. Each stores its message before
 * InitializeComponent so bindings can read it, and the dialog reports the chosen button through
 * DialogResult for ShowDialog to return.
 */
namespace UI
{
    public partial class SimpleSuccessPage : System.Windows.Controls.Page 
    {
        public string Message { get; }

        public SimpleSuccessPage(string message)
        {
            Message = message;
            InitializeComponent();
        }
    }

    public partial class SpinnerPage : System.Windows.Controls.Page
    {
        public string Message { get; }

        public SpinnerPage(string message)
        {
            Message = message;
            InitializeComponent();
        }
    }

    public partial class YesNoDialog : System.Windows.Window
    {
        public string Message { get; private set; }

        public YesNoDialog(string message)
        {
            Message = message;
            // The dialog binds to its own Message property.
            this.DataContext = this;
            InitializeComponent();
        }

        private void Yes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void No_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
