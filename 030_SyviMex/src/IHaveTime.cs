using System;

namespace SyviMex
{
    /// <summary>
    /// An archive entry stamped with the time it was taken.
    /// </summary>
    public interface IHaveTime
    {
        DateTime time { get; }
    }
}
