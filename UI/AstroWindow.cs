/*
 * A borderless window whose title bar is drawn by a ControlTemplate built in code. The bar holds a
 * menu button, the bound Title and a close button, and the window's content sits below it. The
 * close button sends the standard close command, which the constructor routes to the virtual
 * OnCloseClick. The menu's Exit goes to AppMenu_WantsExit, so subclasses can replace both. The
 * menu's WantsInteraction events are passed on through the window's own event. Setting
 * WarehouseCtrl binds the menu's store item to a controller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using UI.Controls;

namespace UI
{
    /// <summary>
    /// A borderless window with the app's own title bar: a button that opens the AppMenu, the
    /// title, and a close button. The content is shown below the bar.
    /// </summary>
    public class AstroWindow : Window
    {
        /// <summary>
        /// Raised with AppMenu as sender, not the window.
        /// </summary>
        public event EventHandler<AppMenu.DesiredInteraction>? WantsInteraction;

        public AppMenu AppMenu { get; }

        public AstroWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // If there is no current Application or no such resource, AppName stays null.
            AppMenu = new AppMenu { AppName = Application.Current?.Resources["UI.ProjectName"] as string };
            AppMenu.WantsInteraction += (sender, e) => WantsInteraction?.Invoke(sender, e);
            AppMenu.WantsExit += AppMenu_WantsExit;

            // Without this binding, the template's close button would send a command that nothing
            // handles.
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseClick));
            // WindowStyle.None removes the system chrome, so this template is the only title bar
            // the window has.
            Template = BuildTemplate();
        }

        /// <summary>
        /// When set, the menu's store item shows this controller's state and opens its new items.
        /// </summary>
        public AccessoriesWarehouseCtrl WarehouseCtrl
        {
            set
            {
                // The two bindings below name the controller's properties as paths, so they
                // resolve against this DataContext. Updates reach the menu through the
                // controller's change notifications.
                AppMenu.DataContext = value;
                AppMenu.SetBinding(AppMenu.StoreHasNewItemsProperty, nameof(value.StoreHasNewItems));
                AppMenu.SetBinding(AppMenu.StoreUrlProperty, nameof(value.StoreUrl));
                // Every assignment adds another handler; earlier ones are not removed.
                AppMenu.StoreLinkOpened += (_, _) => value.OnUserCheckedNewItems();
            }
        }

        /// <summary>
        /// The close button's action; closes the window unless a subclass decides otherwise.
        /// </summary>
        protected virtual void OnCloseClick(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The menu's Exit item; closes the window unless a subclass decides otherwise.
        /// </summary>
        protected virtual void AppMenu_WantsExit(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Brings the window back whether it was hidden or minimized.
        /// </summary>
        public new void Activate()
        {
            // Show comes first because a hidden window cannot be activated.
            Show();
            if (WindowState == WindowState.Minimized)
            {
                // Restoring is needed because Activate alone leaves a minimized window minimized.
                SystemCommands.RestoreWindow(this);
            }
            // Because this hides the base method with new, only callers holding an AstroWindow
            // reference get this behaviour.
            base.Activate();
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Anchors the menu's popup to the clicked button before opening it.
            AppMenu.PlacementTarget = (UIElement)sender;
            AppMenu.IsOpen = true;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is down, which is why it runs from the
            // bar's MouseLeftButtonDown.
            DragMove();
        }

        private ControlTemplate BuildTemplate()
        {
            var menuButton = new FrameworkElementFactory(typeof(Button));
            menuButton.SetValue(ContentControl.ContentProperty, "\u2630");
            menuButton.SetValue(DockPanel.DockProperty, Dock.Left);
            menuButton.SetValue(WidthProperty, 32.0);
            menuButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(MenuButton_Click));

            var closeButton = new FrameworkElementFactory(typeof(Button));
            closeButton.SetValue(ContentControl.ContentProperty, "\u2715");
            closeButton.SetValue(DockPanel.DockProperty, Dock.Right);
            closeButton.SetValue(WidthProperty, 32.0);
            closeButton.SetValue(ButtonBase.CommandProperty, SystemCommands.CloseWindowCommand);

            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(TitleProperty));
            title.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            title.SetValue(MarginProperty, new Thickness(8, 0, 8, 0));

            // Children dock in the order they are appended. The title comes last, so it takes the
            // space left between the two 32-wide buttons.
            var bar = new FrameworkElementFactory(typeof(DockPanel));
            bar.SetValue(DockPanel.DockProperty, Dock.Top);
            bar.SetValue(HeightProperty, 32.0);
            // A transparent brush, unlike a null one, makes the empty parts of the bar
            // hit-testable, so they can start a drag.
            bar.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            bar.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(TitleBar_MouseLeftButtonDown));
            bar.AppendChild(menuButton);
            bar.AppendChild(closeButton);
            bar.AppendChild(title);

            // Gives the content an adorner layer, since the custom template replaces the default
            // one that would provide it.
            var content = new FrameworkElementFactory(typeof(AdornerDecorator));
            content.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            var root = new FrameworkElementFactory(typeof(DockPanel));
            // The window's Background is passed through to the root; otherwise the template would
            // ignore it.
            root.SetValue(Panel.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            root.AppendChild(bar);
            root.AppendChild(content);

            return new ControlTemplate(typeof(AstroWindow)) { VisualTree = root };
        }
    }
}
