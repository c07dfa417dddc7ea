namespace Garlic
{
    /// <summary>
    /// Represents object that can be paused/resumed/inhibited.
    /// That means inhibited actions are inhibited. For example StepDown() on IMotorViewModel
    /// Give unique string as key, to create counter to know how many parties ask for inhibition, so first party
    /// to pause, will lock the door, when last party resumes, door will be closed. Keys are usually names of class that inhibits the object.
    /// When using Strings for Equalitiy comparision, use string.IsInterned() to avoid runtime overhead
    /// </summary>
    public interface IPausable
    {
        /// <summary>
        /// Each key is counted separately; the object stays paused until every key that paused it
        /// has resumed.
        /// </summary>
        void Pause(string key);
        void Resume(string key);
        /// <summary>
        /// Clears all pause keys at once, whoever set them.
        /// </summary>
        void ResumeAll();
    }
}
