// Stand-in for SciChart's annotations in SciChart.Charting.Visuals.Annotations (SciChart is not served): a
// box between two data points (X1, Y1) and (X2, Y2) on the axes named by XAxisId and YAxisId, and the
// surface's collection of them. It draws nothing.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Visuals.Axes;

namespace SciChart.Charting.Visuals.Annotations
{
    public interface IAnnotation
    {
        IComparable X1 { get; set; }
        IComparable X2 { get; set; }
        IComparable Y1 { get; set; }
        IComparable Y2 { get; set; }
    }

    public class AnnotationCollection : ObservableCollection<IAnnotation>
    {
    }

    public abstract class AnnotationBase : ContentControl, IAnnotation
    {
        public static readonly DependencyProperty X1Property =
            DependencyProperty.Register(nameof(X1), typeof(IComparable), typeof(AnnotationBase), new PropertyMetadata(null));

        public static readonly DependencyProperty X2Property =
            DependencyProperty.Register(nameof(X2), typeof(IComparable), typeof(AnnotationBase), new PropertyMetadata(null));

        public static readonly DependencyProperty Y1Property =
            DependencyProperty.Register(nameof(Y1), typeof(IComparable), typeof(AnnotationBase), new PropertyMetadata(null));

        public static readonly DependencyProperty Y2Property =
            DependencyProperty.Register(nameof(Y2), typeof(IComparable), typeof(AnnotationBase), new PropertyMetadata(null));

        public IComparable X1
        {
            get { return (IComparable)GetValue(X1Property); }
            set { SetValue(X1Property, value); }
        }

        public IComparable X2
        {
            get { return (IComparable)GetValue(X2Property); }
            set { SetValue(X2Property, value); }
        }

        public IComparable Y1
        {
            get { return (IComparable)GetValue(Y1Property); }
            set { SetValue(Y1Property, value); }
        }

        public IComparable Y2
        {
            get { return (IComparable)GetValue(Y2Property); }
            set { SetValue(Y2Property, value); }
        }

        /// <summary>
        /// XAxisId and YAxisId are plain properties here, so bindings and styles cannot set them;
        /// in SciChart they are dependency properties.
        /// </summary>
        public string XAxisId { get; set; } = AxisBase.DefaultAxisId;

        public string YAxisId { get; set; } = AxisBase.DefaultAxisId;
    }

    public class BoxAnnotation : AnnotationBase
    {
    }
}
