/*
 * Shows a modal window that lists items by the titles a caller-supplied function gives them, lets
 * the user pick up to a set maximum, and exposes the picked objects in Selected. The constructor
 * validates the options, fills the list, applies any default or select-all choice, then calls
 * Execute, which blocks in ShowDialog until Button_Click maps each chosen title back to its object
 * and closes the window. If there are no items and showNoneFoundDialog is false, the window is
 * never shown.
 */
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Utils
{
    public partial class SelectItemsDialog : MetroWindow
    {
        /// <summary>
        /// Settings read by the constructor; a MaxToSelect below 1 makes the constructor throw.
        /// </summary>
        public class SelectItemsDialogOptions
        {
            public int MaxToSelect { get; set; } = 1;
            /// <summary>
            /// -1 means no row is preselected, and a value at or beyond the item count is ignored
            /// as well.
            /// </summary>
            public int DefaultSelection { get; set; } = -1;
            public string Title { get; set; } = "";
            public string NoneFoundTitle { get; set; } = "";
            /// <summary>
            /// Only takes effect when MaxToSelect is at least the item count.
            /// </summary>
            public bool SelectAll { get; set; }
            /// <summary>
            /// When set, each item gets an "Options" button whose click shows the UIElement this
            /// function returns for that item.
            /// </summary>
            public Func<object, UIElement> OptionsPerElementUI { get; set; }
        }
        
        private Func<object, string> ObjectToTitle { get; }
        private SelectItemsDialogOptions Options { get; }

        /// <summary>
        /// Filled only by Button_Click, so it stays empty if the window is closed any other way.
        /// </summary>
        public List<object> Selected { get; set; } = new List<object>();
        public List<object> All { get; set; } = new List<object>();
        
        public SelectItemsDialog(List<object> items, Func<object, string> objectToTitle, bool showNoneFoundDialog, SelectItemsDialogOptions options)
        {
            InitializeComponent();

            ObjectToTitle = objectToTitle;
            Options = options;

            if (options.MaxToSelect < 1)
            {
                throw new ArgumentOutOfRangeException("argument maxToSelect must be 1 or greater");
            }
            // With a limit of one the list box enforces the single pick itself; larger limits rely
            // on spListBox_SelectionChanged trimming the selection.
            if (options.MaxToSelect == 1)
            {
                spListBox.SelectionMode = System.Windows.Controls.SelectionMode.Single;
            }
            
            string title = (items.Count == 0) ? options.NoneFoundTitle : options.Title;

            label0.Content = title;
            Title = title;

            // Returning here skips ShowDialog, so the caller gets no window and Selected and All
            // stay empty.
            if (items.Count == 0 && !showNoneFoundDialog)
            {
                return;
            }

            All = items;

            try
            {
                // Any exception from assigning the owner is swallowed, so the dialog still opens
                // without one.
                Owner = Application.Current.MainWindow;
            }
            catch
            {
            }

            // Titles, not the objects, go into the list, which is why Button_Click must match
            // selections back by title.
            foreach (var x in All)
            {
                spListBox.Items.Add(ObjectToTitle(x));
                
                if (options.OptionsPerElementUI != null)
                {
                    Button btn = new Button
                    {
                        Content = "Options",
                        DataContext = x,
                        Margin = new Thickness(20, 0 ,0, 0)
                    };
                    btn.Click += Btn_Click;
    
                    OptionsListBox.Items.Add(btn);
                }
            }

            if (Options.DefaultSelection != -1 && Options.DefaultSelection < items.Count)
            {
                spListBox.SelectedIndex = Options.DefaultSelection;
            }

            // In Single mode the last item is selected instead, since ListBox.SelectAll is not
            // supported there; with one item and MaxToSelect 1 this picks index 0.
            if (Options.SelectAll && Options.MaxToSelect >= items.Count)
            {
                if (spListBox.SelectionMode == System.Windows.Controls.SelectionMode.Single)
                {
                    spListBox.SelectedIndex = items.Count - 1;
                }
                else
                {
                    spListBox.SelectAll();
                }
            }

            // Blocks until the window closes, so the constructor only returns once the user is
            // done.
            Execute();
        }

        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            popUpControl.showControl(Options.OptionsPerElementUI((sender as Button).DataContext));
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in spListBox.SelectedItems)
            {
                // Each selected title maps to the first object with that title, so items sharing a
                // title resolve to the same object.
                Selected.Add(All.Where(x => ObjectToTitle(x) == item.ToString()).First());
            }

            if (Selected.Count > 1)
            {
                // Results are ordered by title, not by list position or the order of picking.
                Selected = Selected.OrderBy(x => ObjectToTitle(x)).ToList();
            }

            Close();
        }

        public void Execute()
        {
            ShowDialog();

            Activate();
        }

        /// <summary>
        /// Clears any selection so this list only serves to hold the per-item buttons.
        /// </summary>
        private void OptionsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (sender as ListBox).SelectedItems.Clear();
        }

        public void spListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var L = sender as ListBox;

            // Removes entries from the front of SelectedItems until no more than MaxToSelect
            // remain.
            while (L.SelectedItems.Count > Options.MaxToSelect)
            {
                L.SelectedItems.RemoveAt(0);
            }
        }
    }
}
