/*
 * Builds a settings editor from SettingsProperty descriptions: one row per setting, sorted by
 * name, holding a bold label and an input control two-way bound to the property of the same name
 * on bindingSource. The control is chosen from the property type's full name. The window builders
 * wrap that panel in a vertically scrolling viewer inside a MetroWindow that sizes to content up
 * to 800 by 600.
 */
using MahApps.Metro.Controls;
using System.Collections.Generic;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Utils
{
    public static class SettingsGuiDumper
    {
        /// <summary>
        /// Booleans get a check box, Int32, UInt32 and Double a NumericTextBox, and any other type
        /// a plain TextBox bound to Text, leaving conversion to WPF binding.
        /// </summary>
        private static Control GetControl(Binding b, string type)
        {
            if (type == "System.Boolean")
            {
                var cb = new CheckBox();
                cb.SetBinding(CheckBox.IsCheckedProperty, b);
                cb.VerticalAlignment = VerticalAlignment.Center;
                return cb;    
            }
            else if (type == "System.Int32" || type == "System.UInt32" || type == "System.Double")
            {
                var tb = new NumericTextBox();
                // Integer types set AllowNoDecimalSeparator and AllowNoExponential, step by one
                // and take their type's range as limits; Double keeps the NumericTextBox defaults.
                if (type == "System.Int32" || type == "System.UInt32")
                {
                    tb.AllowNoDecimalSeparator = true;
                    tb.AllowNoExponential = true;
                    
                    tb.Step = 1;
                    if (type == "System.Int32") tb.MinValue = int.MinValue;
                    if (type == "System.UInt32") tb.MinValue = uint.MinValue;

                    if (type == "System.Int32") tb.MaxValue = int.MaxValue;
                    if (type == "System.UInt32") tb.MaxValue = uint.MaxValue;
                }
                tb.SetBinding(TextBox.TextProperty, b);
                return tb;
            }
            else
            {
                var tb = new TextBox();
                tb.SetBinding(TextBox.TextProperty, b);
                return tb;
            }
        }

        /// <summary>
        /// Underscores are doubled because WPF labels treat a single underscore as an access-key
        /// marker, so "max_size" would otherwise show as "maxsize".
        /// </summary>
        private static Label GetLabel(string settingName)
        {
            return new Label
            {
                FontWeight = FontWeights.Bold,
                Content = settingName.Replace("_", "__"),
                Margin = new Thickness(0, 0, 10, 0)
            };
        }

        public static MetroWindow CreateSettingsGUIWindow(SettingsPropertyCollection settings, object bindingSource)
        {
            var list = new List<SettingsProperty>();
            // Copies the non-generic collection into a typed list so the list overload can sort
            // it.
            foreach (var L in settings)
            {
                list.Add((SettingsProperty) L);
            }
            return CreateSettingsGUIWindow(list, bindingSource);
        }

        public static MetroWindow CreateSettingsGUIWindow(List<SettingsProperty> settings, object bindingSource)
        {
            var sp = CreateSettingsGUIStackPanel(settings, bindingSource);

            var w = new MetroWindow
            {
                SizeToContent = SizeToContent.WidthAndHeight,
                MaxHeight = 600,
                MaxWidth = 800,
                Name = "Settings"
            };

            // Only vertical scrolling is automatic; width is limited by MaxWidth alone.
            var sv = new ScrollViewer();
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            sv.Content = sp;

            w.Content = sv;

            w.BorderBrush = w.WindowTitleBrush;
            w.BorderThickness = new Thickness(2);
            return w;
        }

        public static StackPanel CreateSettingsGUIStackPanel(List<SettingsProperty> settings, object bindingSource)
        {
            var sp = new StackPanel();
            sp.Margin = new Thickness(10);
            sp.Orientation = Orientation.Vertical;

            // Sorts the caller's list in place, so the caller sees it reordered afterwards.
            settings.Sort((x, y) => x.Name.CompareTo(y.Name));

            foreach (var setting in settings)
            {
                var lbl = GetLabel(setting.Name);

                var b = new Binding();
                b.Source = bindingSource;
                // Path is the setting's name, so bindingSource needs a property with exactly that
                // name; otherwise the binding fails without an exception.
                b.Path = new PropertyPath(setting.Name);
                b.Mode = BindingMode.TwoWay;

                var type = setting.PropertyType.FullName;
                var control = GetControl(b, type);

                var panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.Children.Add(lbl);
                panel.Children.Add(control);
                
                sp.Children.Add(panel);
            }

            return sp;
        }
    }
}
