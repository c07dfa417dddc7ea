// Stand-in for SciChart's SciChart.Charting.Numerics.TickProviders (SciChart is not served): where an
// axis puts its major and minor ticks.
using System.Collections.Generic;
using SciChart.Charting.Visuals.Axes;

namespace SciChart.Charting.Numerics.TickProviders
{
    public interface ITickProvider
    {
        void Init(IAxisCore axis);
    }

    public abstract class TickProvider<T> : ITickProvider
    {
        protected IAxisCore ParentAxis { get; private set; }

        public virtual void Init(IAxisCore axis)
        {
            ParentAxis = axis;
        }

        public abstract IList<T> GetMajorTicks(IAxisParams axis);

        public abstract IList<T> GetMinorTicks(IAxisParams axis);
    }
}
