// Stands in for SimpleMvvmToolkit's MessageBus (not served): an in-process bus that hands a token's
// notification to every receiver registered for that token, on the sender's thread, in the order the
// receivers registered. Receivers are held weakly, so one that is no longer referenced elsewhere stops
// receiving.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SimpleMvvmToolkit
{
    public class MessageBus
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, List<WeakReference<INotifyable>>> _receivers =
            new Dictionary<string, List<WeakReference<INotifyable>>>();

        public static MessageBus Default { get; } = new MessageBus();

        /// <summary>
        /// Registers the receiver for the token; registering the same receiver twice for one token
        /// still delivers each notification to it once.
        /// </summary>
        public void Register(string token, INotifyable receiver)
        {
            if (token == null)
                throw new ArgumentNullException(nameof(token));
            if (receiver == null)
                throw new ArgumentNullException(nameof(receiver));
            lock (_lock)
            {
                if (!_receivers.TryGetValue(token, out var list))
                {
                    list = new List<WeakReference<INotifyable>>();
                    _receivers.Add(token, list);
                }
                list.RemoveAll(r => !r.TryGetTarget(out _));
                if (!list.Any(r => r.TryGetTarget(out var existing) && ReferenceEquals(existing, receiver)))
                    list.Add(new WeakReference<INotifyable>(receiver));
            }
        }

        /// <summary>
        /// Calls Notify on each live receiver of the token. The receivers are taken before the first
        /// call, so a receiver that registers or unregisters while being notified changes only later
        /// notifications. A token nobody registered for is dropped.
        /// </summary>
        public void Notify(string token, object sender, NotificationEventArgs e)
        {
            if (token == null)
                throw new ArgumentNullException(nameof(token));
            List<INotifyable> targets;
            lock (_lock)
            {
                if (!_receivers.TryGetValue(token, out var list))
                    return;
                list.RemoveAll(r => !r.TryGetTarget(out _));
                targets = list.Select(r => r.TryGetTarget(out var t) ? t : null).Where(t => t != null).ToList();
            }
            foreach (var target in targets)
                target.Notify(token, sender, e ?? new NotificationEventArgs());
        }
    }
}
