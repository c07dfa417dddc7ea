// Stand-in for SciChart's chart modifiers in SciChart.Charting.ChartModifiers (SciChart is not served):
// the base of a modifier, which a surface attaches to itself and hands its mouse events to, the group
// that holds several modifiers, and the canvas over the chart that modifiers put their markers on.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SciChart.Charting.Visuals;
using SciChart.Core.Framework;
using SciChart.Core.Utility.Mouse;

namespace SciChart.Charting.ChartModifiers
{
    public interface IChartModifierSurface : IHitTestable
    {
        UIElementCollection Children { get; }
    }

    public class ChartModifierSurface : Canvas, IChartModifierSurface
    {
        public Point TranslatePoint(Point point, IHitTestable relativeTo)
        {
            return ChartModifierBase.Translate(this, point, relativeTo);
        }
    }

    public abstract class ChartModifierBase : FrameworkElement, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ISciChartSurface ParentSurface { get; private set; }

        public IChartModifierSurface ModifierSurface => ParentSurface?.ModifierSurface;

        internal bool IsAttached => ParentSurface != null;

        internal virtual void Attach(ISciChartSurface surface)
        {
            ParentSurface = surface;
            OnAttached();
        }

        internal virtual void Detach()
        {
            OnDetached();
            ParentSurface = null;
        }

        /// <summary>
        /// Called once the modifier has its ParentSurface.
        /// </summary>
        public virtual void OnAttached()
        {
        }

        public virtual void OnDetached()
        {
        }

        public virtual void OnModifierMouseDown(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseMove(ModifierMouseArgs e)
        {
        }

        public virtual void OnModifierMouseUp(ModifierMouseArgs e)
        {
        }

        /// <summary>
        /// A point of a mouse event (relative to the surface) relative to the given element.
        /// </summary>
        public Point GetPointRelativeTo(Point point, IHitTestable relativeTo)
        {
            return ParentSurface == null ? point : ParentSurface.TranslatePoint(point, relativeTo);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Translates between two elements of one visual tree; between elements that share none, the
        /// point stays as it is.
        /// </summary>
        internal static Point Translate(UIElement from, Point point, IHitTestable relativeTo)
        {
            if (relativeTo == null || ReferenceEquals(from, relativeTo) || !(relativeTo is UIElement to))
                return point;
            if (from.FindCommonVisualAncestor(to) == null)
                return point;
            return from.TranslatePoint(point, to);
        }
    }

    /// <summary>
    /// Several modifiers as one: each is attached with the group and gets its mouse events in order.
    /// </summary>
    [ContentProperty(nameof(ChildModifiers))]
    public class ModifierGroup : ChartModifierBase
    {
        public ModifierGroup()
        {
            ChildModifiers.CollectionChanged += OnChildModifiersChanged;
        }

        public ObservableCollection<ChartModifierBase> ChildModifiers { get; } = new ObservableCollection<ChartModifierBase>();

        internal override void Attach(ISciChartSurface surface)
        {
            base.Attach(surface);
            foreach (var child in ChildModifiers)
                child.Attach(surface);
        }

        internal override void Detach()
        {
            foreach (var child in ChildModifiers)
                child.Detach();
            base.Detach();
        }

        public override void OnModifierMouseDown(ModifierMouseArgs e)
        {
            foreach (var child in ChildModifiers)
                child.OnModifierMouseDown(e);
        }

        public override void OnModifierMouseMove(ModifierMouseArgs e)
        {
            foreach (var child in ChildModifiers)
                child.OnModifierMouseMove(e);
        }

        public override void OnModifierMouseUp(ModifierMouseArgs e)
        {
            foreach (var child in ChildModifiers)
                child.OnModifierMouseUp(e);
        }

        private void OnChildModifiersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!IsAttached)
                return;
            if (e.OldItems != null)
                foreach (ChartModifierBase child in e.OldItems)
                    child.Detach();
            if (e.NewItems != null)
                foreach (ChartModifierBase child in e.NewItems)
                    child.Attach(ParentSurface);
        }
    }
}
