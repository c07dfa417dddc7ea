// Stands in for WpfAutoGrid's AutoGrid (not served): a Grid that lays its children out by themselves,
// in the order they were added, row by row across the columns that Columns names ("Auto,Auto,*,2*,120").
// It has at least RowCount rows, and as many more as its children fill; its rows are RowHeight high.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WpfAutoGrid
{
    public class AutoGrid : Grid
    {
        private static readonly GridLengthConverter LengthConverter = new GridLengthConverter();

        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register(nameof(Columns), typeof(string), typeof(AutoGrid),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure, OnColumnsChanged));

        public static readonly DependencyProperty RowCountProperty =
            DependencyProperty.Register(nameof(RowCount), typeof(int), typeof(AutoGrid),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure), v => (int)v >= 0);

        public static readonly DependencyProperty RowHeightProperty =
            DependencyProperty.Register(nameof(RowHeight), typeof(GridLength), typeof(AutoGrid),
                new FrameworkPropertyMetadata(GridLength.Auto, FrameworkPropertyMetadataOptions.AffectsMeasure, OnRowHeightChanged));

        public string Columns
        {
            get { return (string)GetValue(ColumnsProperty); }
            set { SetValue(ColumnsProperty, value); }
        }

        public int RowCount
        {
            get { return (int)GetValue(RowCountProperty); }
            set { SetValue(RowCountProperty, value); }
        }

        public GridLength RowHeight
        {
            get { return (GridLength)GetValue(RowHeightProperty); }
            set { SetValue(RowHeightProperty, value); }
        }

        /// <summary>
        /// Reads a comma-separated list of grid lengths; an empty list gives none.
        /// </summary>
        private static GridLength[] ParseLengths(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new GridLength[0];
            return text.Split(',')
                .Select(part => (GridLength)LengthConverter.ConvertFromInvariantString(part.Trim()))
                .ToArray();
        }

        private static void OnColumnsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (AutoGrid)d;
            grid.ColumnDefinitions.Clear();
            foreach (var width in ParseLengths((string)e.NewValue))
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }

        private static void OnRowHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            foreach (var row in ((AutoGrid)d).RowDefinitions)
                row.Height = (GridLength)e.NewValue;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            PlaceChildren();
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// Child i goes to row i / columns and column i % columns (one column when Columns names none).
        /// </summary>
        private void PlaceChildren()
        {
            int columns = Math.Max(1, ColumnDefinitions.Count);
            int rowsNeeded = Math.Max(RowCount, (InternalChildren.Count + columns - 1) / columns);
            while (RowDefinitions.Count < rowsNeeded)
                RowDefinitions.Add(new RowDefinition { Height = RowHeight });
            for (int i = 0; i < InternalChildren.Count; i++)
            {
                var child = InternalChildren[i];
                if (child == null)
                    continue;
                SetRow(child, i / columns);
                SetColumn(child, i % columns);
            }
        }
    }
}
