// Stand-in for the SpinnakerNET camera SDK (a device; not served): the plain settings window the GUI's
// dialogs are built on: labelled fields filled from the dialog's values when it shows, and one button that
// takes them back (a value that does not parse is reported and nothing is taken).
using System;
using System.Windows;
using System.Windows.Controls;

namespace SpinnakerNET.GUI
{
    public abstract class SettingsWindow : Window
    {
        private readonly StackPanel fields = new StackPanel();

        protected SettingsWindow(string title, string acceptText)
        {
            Title = title;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            var accept = new Button { Content = acceptText, IsDefault = true, Margin = new Thickness(0, 8, 0, 0) };
            accept.Click += (sender, e) =>
            {
                try
                {
                    Accept();
                }
                catch (Exception x) when (x is FormatException || x is OverflowException)
                {
                    MessageBox.Show(this, x.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            Content = new StackPanel { Margin = new Thickness(8), Children = { fields, accept } };
            IsVisibleChanged += (sender, e) =>
            {
                if (IsVisible)
                    Load();
            };
        }

        protected TextBox AddField(string label)
        {
            var box = new TextBox { MinWidth = 200 };
            fields.Children.Add(new Label { Content = label });
            fields.Children.Add(box);
            return box;
        }

        protected CheckBox AddCheck(string label)
        {
            var check = new CheckBox { Content = label, Margin = new Thickness(0, 4, 0, 4) };
            fields.Children.Add(check);
            return check;
        }

        /// <summary>Fills the fields from the dialog's values.</summary>
        protected abstract void Load();

        /// <summary>Parses the fields into the dialog's values and acts on them.</summary>
        protected abstract void Accept();
    }
}
