using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ImagePal
{
    /// <summary>
    /// ComboBoxMultiSelectControl provides a control which has the functions of ComboBox and Multi Select ListBox.
    /// The control has two screen appearances. One is the original combo box style view; missing being able to select multiple
    ///  items.  The other is a small ListBox that has been modified as appropriate;  it is used only at screen initialization
    /// and when the user unchecks an item at changes the combo text to say "Custom"
    /// </summary>
    public partial class ComboBoxMultiSelectControl : UserControl
    {
        /// <summary>
        /// A Text of null marks a separator; SetDisplayText restarts the " &amp; " / ", " joining
        /// after each one.
        /// </summary>
        public static readonly ItemSeparator Separator = new ItemSeparator() { Text = null };
        public class Item : INotifyPropertyChanged
        {
            bool _isSelected = false;
            public bool IsSelected
            {
                get { return _isSelected; }
                set { _isSelected = value; OnPropertyChanged("IsSelected"); }
            }
            public bool IsExclusive { get; set; }
            public string Text { get; set; }

            // For display in a combo box
            public string Image { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name)
            {
                (PropertyChanged)?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public class ItemSeparator : Item
        {
            public ItemSeparator()
            {
            }
        }

        public event RoutedEventHandler SelectionsChanged;
        public static DependencyProperty PromptProperty =
            DependencyProperty.Register("Prompt", typeof(string), typeof(ComboBoxMultiSelectControl));
        public string Prompt
        {
            get { return (string)GetValue(PromptProperty); }
            set { SetValue(PromptProperty, value); }
        }

        bool _isInCustomMode = false;

        //
        // Items Source has to be a generated list Item because of the event handler
        //
        public static DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable<Item>), typeof(ComboBoxMultiSelectControl),
            new FrameworkPropertyMetadata(ItemsSourceChanged));

        /// <summary>
        /// One source feeds both the list and the combo views so they share the same Item objects
        /// and selection state.
        /// </summary>
        private static void ItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ComboBoxMultiSelectControl control = (ComboBoxMultiSelectControl)d;
            control.LB.ItemsSource = (IEnumerable<Item>)e.NewValue;
            control.CB.ItemsSource = (IEnumerable<Item>)e.NewValue;
        }

        public IEnumerable<Item> ItemsSource
        {
            get { return (IEnumerable<Item>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        //
        // The constructor
        //
        public ComboBoxMultiSelectControl()
        {
            InitializeComponent();
        }

        // Does not fire the routed event for application UI
        public void PutInCustomMode()
        {
            _isInCustomMode = true;
            // Throws if ItemsSource is null, unlike Reset, which checks for it.
            foreach (Item item in ItemsSource)
                item.IsSelected = false;
            CB.SelectedItem = null;
            TB.Text = Prompt;
        }

        // Does not fire the routed event for application UI
        private bool _doRoutedEvent = true;
        public void Reset(bool keepUpdateSelection = false)
        {
            if (ItemsSource != null)
            {
                // With keepUpdateSelection the next OnCheckBoxChecked call skips SelectionsChanged
                // once; the flag is reset to true there.
                if (keepUpdateSelection) _doRoutedEvent = false;
                foreach (Item item in ItemsSource)
                    item.IsSelected = false;
            }
            // Passing null args refreshes the display text without raising SelectionsChanged.
            if (!keepUpdateSelection) OnCheckBoxChecked(null, null);
            CB.SelectedItem = null;
        }

        public void CheckItem(int index, bool check)
        {
            // Clears every selection first, so CheckItem always leaves at most one item selected;
            // check is not used and a negative index would throw.
            Reset();
            if (index < CB.Items.Count)
            {
                ((Item)CB.Items[index]).IsSelected = true;
                OnCheckBoxChecked(null, null);
            }
        }

        // Clear the selected item.  It is not used.  The combobox edit box defaults are not exposed, so must be cleared in code
        void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CB.SelectedItem = null;
        }

        public void SetDisplayText()
        {
            StringBuilder sb = new StringBuilder();
            if (ItemsSource != null)
            {
                int itemSelected = 0;
                foreach (Item item in ItemsSource)
                {
                    // Any item with empty Text counts as a separator. In the group after it, the
                    // first selected item is joined with " & " and later ones with ", ", e.g. "A &
                    // B, C".
                    if (string.IsNullOrEmpty(item.Text))
                    {
                        itemSelected = 0;
                        continue;
                    }
                    if (item.IsSelected)
                    {
                        if (sb.Length > 0)
                        {
                            sb.Append((itemSelected == 0) ? " & " : ", ");
                        }
                        itemSelected++;
                        // Item text goes in as a format string, so braces in Text would throw.
                        sb.AppendFormat(item.Text);
                    }
                }
            }
            TB.Text = sb.Length > 0 ? sb.ToString().Trim() : Prompt;
        }

        //
        // Called when a checkbox is clicked in the combo selection list or the single/multiselect list
        //
        void OnCheckBoxChecked(object sender, RoutedEventArgs e)
        {
            // The sender is null when called from code; then no item is toggled and only the event
            // check and display refresh run.
            FrameworkElement fe = (FrameworkElement)sender;
            if (fe != null)
            {
                Item item = (Item)fe.DataContext;
                // A Button click does not change IsSelected itself, so it is toggled here; a
                // CheckBox has already updated it through its binding.
                if (!(fe is CheckBox))
                {
                    item.IsSelected = !item.IsSelected;
                }

                if (item.IsSelected)
                {
                    _isInCustomMode = false;
                    // Selecting an exclusive item clears all others; selecting a normal item
                    // clears every exclusive one, so the two kinds are never selected together.
                    if (item.IsExclusive)
                    {
                        foreach (Item thisItem in ItemsSource)
                        {
                            if (!ReferenceEquals(thisItem, item))
                                thisItem.IsSelected = false;
                        }
                    }
                    else
                    {
                        foreach (Item thisItem in ItemsSource)
                        {
                            // If an exclusive item is selected, de-select it if this item is not exclusive
                            if (thisItem.IsExclusive)
                                thisItem.IsSelected = false;
                        }
                    }
                }
            }

            // Code calls pass null args and never raise the event; custom mode also suppresses it
            // until a new item is selected.
            if (e != null && _doRoutedEvent && !_isInCustomMode)
                SelectionsChanged?.Invoke(this, new RoutedEventArgs());
            _doRoutedEvent = true;

            SetDisplayText();
        }
    }
}
