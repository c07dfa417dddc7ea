// Stands in for Dragablz (not served): the XAML namespace its controls are named by.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://dragablz.net/winfx/xaml/dragablz", "Dragablz")]
