using System.Windows.Controls;

namespace UI.Interfaces
{
    /// <summary>
    /// A page of the boarding flow. The controller moves on when the page raises WantsToGoForward
    /// and skips it while ShouldBeSkipped is true.
    /// </summary>
    public class BoardingPage : Page
    {
        public virtual bool ShouldBeSkipped => false;

        /// <summary>
        /// Called by the controller each time the page is shown.
        /// </summary>
        public virtual void ResetUI() => OnWantsResize(new WantsResizeArgs(Width, Height));

        public event EventHandler? WantsToGoForward;
        public event EventHandler<WantsResizeArgs>? WantsResize;

        protected void OnWantsToGoForward() => WantsToGoForward?.Invoke(this, EventArgs.Empty);

        protected void OnWantsResize(WantsResizeArgs args) => WantsResize?.Invoke(this, args);
    }
}
