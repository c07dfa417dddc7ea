// Stands in for MahApps.Metro (not served): the XAML namespace its controls are named by.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
