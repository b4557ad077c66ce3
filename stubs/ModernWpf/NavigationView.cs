// Stand-in for ModernWpfUI's ModernWpf.Controls.NavigationView, NavigationViewItem and their event
// args: a left pane (toggle button, menu items, settings item at the bottom) beside a header and the
// page content. Selecting an item, by click or through IsSelected, brings it into view, which
// raises its RequestBringIntoView, as in ModernWpf.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;

namespace ModernWpf.Controls
{
    public sealed class NavigationViewItemInvokedEventArgs : EventArgs
    {
        internal NavigationViewItemInvokedEventArgs(bool isSettingsInvoked) => IsSettingsInvoked = isSettingsInvoked;

        public bool IsSettingsInvoked { get; }
    }

    public sealed class NavigationViewSelectionChangedEventArgs : EventArgs
    {
        internal NavigationViewSelectionChangedEventArgs(object selectedItem, bool isSettingsSelected)
        {
            SelectedItem = selectedItem;
            IsSettingsSelected = isSettingsSelected;
        }

        public object SelectedItem { get; }

        public bool IsSettingsSelected { get; }
    }

    public sealed class NavigationViewPaneClosingEventArgs : EventArgs
    {
    }

    public class NavigationViewItem : ListBoxItem
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(IconElement), typeof(NavigationViewItem));

        private static readonly ControlTemplate ItemTemplate = CreateTemplate();

        public NavigationViewItem()
        {
            Template = ItemTemplate;
            Padding = new Thickness(12, 8, 12, 8);
        }

        public IconElement Icon { get => (IconElement)GetValue(IconProperty); set => SetValue(IconProperty, value); }

        /// <summary>Icon and content side by side on a background that marks the selected item.</summary>
        private static ControlTemplate CreateTemplate()
        {
            var icon = new FrameworkElementFactory(typeof(ContentPresenter));
            icon.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Icon)) { RelativeSource = RelativeSource.TemplatedParent });
            icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.AppendChild(icon);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            border.AppendChild(panel);
            var template = new ControlTemplate(typeof(NavigationViewItem)) { VisualTree = border };
            template.Triggers.Add(new Trigger { Property = IsSelectedProperty, Value = true, Setters = { new Setter(BackgroundProperty, SystemColors.ControlLightBrush) } });
            return template;
        }
    }

    [ContentProperty(nameof(Body))]
    public class NavigationView : ContentControl
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(NavigationView));

        private readonly ListBox menuList = new ListBox { BorderThickness = new Thickness(0), Background = null };
        private readonly ListBox settingsList = new ListBox { BorderThickness = new Thickness(0), Background = null };
        private readonly ContentControl body = new ContentControl();

        public NavigationView()
        {
            var settingsItem = new NavigationViewItem { Content = "Settings" };
            settingsList.Items.Add(settingsItem);
            SettingsItem = settingsItem;

            var paneToggle = new ToggleButton { Content = "\u2630", IsChecked = true, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 6, 12, 6), Background = null, BorderThickness = new Thickness(0) };
            var pane = new DockPanel { MinWidth = 200 };
            DockPanel.SetDock(settingsList, Dock.Bottom);
            pane.Children.Add(settingsList);
            pane.Children.Add(menuList);
            paneToggle.Checked += (s, e) =>
            {
                PaneOpening?.Invoke(this, null);
                pane.Visibility = Visibility.Visible;
            };
            paneToggle.Unchecked += (s, e) =>
            {
                PaneClosing?.Invoke(this, new NavigationViewPaneClosingEventArgs());
                pane.Visibility = Visibility.Collapsed;
            };

            var left = new DockPanel();
            DockPanel.SetDock(paneToggle, Dock.Top);
            left.Children.Add(paneToggle);
            left.Children.Add(pane);

            var header = new ContentPresenter { Margin = new Thickness(16, 8, 16, 8) };
            header.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Header)) { Source = this });
            TextElement.SetFontSize(header, 24);
            var right = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            right.Children.Add(header);
            right.Children.Add(body);

            var root = new DockPanel();
            DockPanel.SetDock(left, Dock.Left);
            root.Children.Add(left);
            root.Children.Add(right);
            Content = root;

            menuList.SelectionChanged += OnSelectionChanged;
            settingsList.SelectionChanged += OnSelectionChanged;
            menuList.PreviewMouseLeftButtonDown += OnItemClick;
            settingsList.PreviewMouseLeftButtonDown += OnItemClick;
        }

        public IList MenuItems => menuList.Items;

        public object SettingsItem { get; }

        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

        /// <summary>The page area (the xaml content of the element).</summary>
        public object Body { get => body.Content; set => body.Content = value; }

        public event TypedEventHandler<NavigationView, NavigationViewItemInvokedEventArgs> ItemInvoked;

        public event TypedEventHandler<NavigationView, NavigationViewSelectionChangedEventArgs> SelectionChanged;

        public event TypedEventHandler<NavigationView, object> PaneOpening;

        public event TypedEventHandler<NavigationView, NavigationViewPaneClosingEventArgs> PaneClosing;

        private void OnItemClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsControl.ContainerFromElement((ListBox)sender, (DependencyObject)e.OriginalSource) is NavigationViewItem item)
                ItemInvoked?.Invoke(this, new NavigationViewItemInvokedEventArgs(item == SettingsItem));
        }

        /// <summary>Only one item of both lists is selected at a time.</summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0 || e.AddedItems[0] is not NavigationViewItem item)
                return;
            (sender == menuList ? settingsList : menuList).SelectedItem = null;
            item.BringIntoView();
            SelectionChanged?.Invoke(this, new NavigationViewSelectionChangedEventArgs(item, item == SettingsItem));
        }
    }
}
