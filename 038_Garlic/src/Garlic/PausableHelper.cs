/*
 * Tracks named pause requests as a set of keys and counts as paused while any key is held. Pause,
 * Resume and ResumeAll change the set under a lock and forward the same call to every registered
 * child. Outside the lock, they raise PropertyChanged for IsPaused only when the paused state
 * flips. The object's own handler turns that notice into a call to OnIsPausedChanged and a publish
 * of the new bool on a MemBus bus, which subscribers reach through IsPausedChanged. Keys form a
 * set, so calling Pause("a") twice and then Resume("a") once leaves the helper unpaused.
 */
using MemBus.Configurators;
using MemBus;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Garlic
{
    public class PausableHelper : IPausable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Action<bool> OnIsPausedChanged
        {
            get { return onIsPausedChanged; }
            set
            {
                if (Object.Equals(this.OnIsPausedChanged, value))
                    return;
                onIsPausedChanged = value;
                OnPropertyChanged();
            }
        }
        Action<bool> onIsPausedChanged;

        public void AddChild(IPausable child)
        {   
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            // The lock keeps the child list from changing while a call is being forwarded to the
            // children.
            lock(ChangeLock) Children.Add(child);
        }
        public void RemoveChild(IPausable child)
        {
            if (child == null) 
                throw new ArgumentNullException(nameof(child));
            lock(ChangeLock) Children.Remove(child);
        }


        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        List<IPausable> Children { get; } = new List<IPausable>();
        private object ChangeLock { get; } = new object();
        HashSet<string> Pauses { get; } = new HashSet<string>();
        IBus IsPausedChangedSub { get; } = BusSetup
            .StartWith<Conservative>()
            .Construct();

        public PausableHelper()
        {
            // Subscribing to its own event makes the callback and the bus fire from the same
            // notice that outside listeners receive.
            PropertyChanged += PausableHelper_PropertyChanged;
        }

        private void PausableHelper_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IsPaused))
            {
                OnIsPausedChanged?.Invoke(this.IsPaused);
                IsPausedChangedSub.Publish(this.IsPaused);
            }
        }


        public bool IsPaused => Pauses.Count > 0;

        public void Pause(string key)
        {
            bool wasPaused;
            lock (ChangeLock)
            {
                wasPaused = IsPaused;
                Pauses.Add(key);
                // Children get the same key and keep their own key sets. A child added later
                // receives only later calls, not pauses made earlier.
                Children.ForEach(d => { d.Pause(key); });
            }
            if (wasPaused != IsPaused)
                OnPropertyChanged(nameof(IsPaused));
        }
        public void Resume(string key)
        {
            bool wasPaused;
            lock(ChangeLock) 
            { 
                wasPaused = IsPaused;
                // Removing a key that is not held changes nothing, and no notice follows.
                Pauses.Remove(key);
                Children.ForEach(d => { d.Resume(key); });
            }
            if (wasPaused != IsPaused)
                OnPropertyChanged(nameof(IsPaused));
        }
        public void ResumeAll()
        {
            bool wasPaused;
            lock(ChangeLock)
            {
                wasPaused = IsPaused;
                Pauses.Clear();
                // Children receive ResumeAll rather than per-key resumes, so keys they received
                // from any other source are cleared too.
                Children.ForEach(d => { d.ResumeAll(); });
            }
            if (wasPaused != IsPaused)
                OnPropertyChanged(nameof(IsPaused));
        }

        public ISubscriber IsPausedChanged => IsPausedChangedSub;

    }
}
