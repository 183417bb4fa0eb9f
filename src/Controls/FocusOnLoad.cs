using System.Windows;
using System.Windows.Input;

namespace PosDesk.Controls
{
    /// <summary>
    /// Attached property: focus the element when it becomes visible/loaded. WPF has no built-in
    /// "focus when the view shows" - this gives each page's search box keyboard focus the moment
    /// the cashier navigates to that page, so they can start typing without clicking first.
    /// Usage: <TextBox controls:FocusOnLoad.Enabled="True" />
    /// </summary>
    public static class FocusOnLoad
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled", typeof(bool), typeof(FocusOnLoad),
                new PropertyMetadata(false, OnChanged));

        public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject o, bool v) => o.SetValue(EnabledProperty, v);

        /// <summary>
        /// Only acts when set to true; setting it to false leaves handlers already attached in
        /// place.
        /// </summary>
        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe || e.NewValue is not true) return;

            // Focus on Loaded (first realization) AND whenever this element becomes visible
            // again, so a reused view instance also gets focus on repeat visits.
            fe.Loaded += (_, _) => fe.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new System.Action(() => { fe.Focus(); Keyboard.Focus(fe); }));

            // Loaded fires once per tree entry; this catches a view that is hidden and shown
            // again.
            fe.IsVisibleChanged += (_, args) =>
            {
                if (args.NewValue is true)
                    fe.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Input,
                        new System.Action(() => { fe.Focus(); Keyboard.Focus(fe); }));
            };
        }
    }
}
