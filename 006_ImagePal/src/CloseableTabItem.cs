/*
 * Adds a close action to a WPF tab: a left click on the template part named PART_CloseIconBorder
 * collapses the tab and raises a bubbling CloseEvent that ancestors can handle through OnCloseTab.
 * An attached boolean CollapseOnClose with static get and set accessors is also declared.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImagePal
{
    public class CloseableTabItem : TabItem
    {
        public static readonly RoutedEvent CloseEvent =
           EventManager.RegisterRoutedEvent("OnCloseTab",
           RoutingStrategy.Bubble,
           typeof(RoutedEventHandler),
           typeof(CloseableTabItem));

        /// <summary>
        /// Registered without metadata, so an element that never sets it reads false.
        /// </summary>
        public static DependencyProperty CollapseOnCloseProperty =
            DependencyProperty.RegisterAttached("CollapseOnClose", typeof(bool), typeof(CloseableTabItem));

        public static void SetCollapseOnClose(UIElement element, bool value)
        {
            element.SetValue(CollapseOnCloseProperty, value);
        }
        public static bool GetCollapseOnClose(UIElement element)
        {
            return (bool)element.GetValue(CollapseOnCloseProperty);
        }

        public event RoutedEventHandler OnCloseTab
        {
            add { AddHandler(CloseEvent, value); }
            remove { RemoveHandler(CloseEvent, value); }
        }
        void OnCloseTabItem(object sender, MouseButtonEventArgs e)
        {
            // The tab is collapsed before the event is raised, so it hides whatever the handlers
            // do.
            Visibility = Visibility.Collapsed;
            // route event
            RoutedEventArgs newEventArgs = new RoutedEventArgs(CloseableTabItem.CloseEvent);
            RaiseEvent(newEventArgs);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A template without the named Border part gets no close handler, and clicking the tab
            // header does nothing extra.
            Border partHeaderCloseIconBorder = GetTemplateChild("PART_CloseIconBorder") as Border;
            if (partHeaderCloseIconBorder != null)
                partHeaderCloseIconBorder.MouseLeftButtonDown += OnCloseTabItem;
        }
    }
}
