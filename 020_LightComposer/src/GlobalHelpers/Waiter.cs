using System;
using System.Threading;
using System.Threading.Tasks;

namespace LightComposer.GlobalHelpers
{
    public static class Waiter
    {
        /// <summary>
        /// Polls until targetSuccessfull gives true (true) or targetFailed gives true (false),
        /// every resolution (100 ms unless given). Cancelling throws TaskCanceledException.
        /// </summary>
        public static async Task<bool> WaitTillTrueOfFailed(Func<bool> targetSuccessfull, Func<bool> targetFailed,
            TimeSpan? resolution = null, CancellationToken cancel = default)
        {
            var period = resolution ?? TimeSpan.FromMilliseconds(100);
            while (true)
            {
                if (targetSuccessfull())
                {
                    return true;
                }

                if (targetFailed())
                {
                    return false;
                }

                await Task.Delay(period, cancel);
            }
        }
    }
}
