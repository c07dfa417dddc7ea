using System;

namespace Mint.Configuration
{
    /// <summary>
    /// A configuration managed by GUID and name; the hash allows two instances to be compared.
    /// </summary>
    public interface IConfigurationManagerClient<T>
    {
        string GUID { get; set; }
        string Name { get; set; }

        /// <summary>
        /// Created hash of all relevant values so it can be compared to another instance
        /// </summary>
        string CalculateHash();

        
        /// <summary>
        /// Maps a motor index to a name; UpdateMotorNames uses it to refresh stored names.
        /// </summary>
        Func<int, string> GetMotorNameFunc { get; set; }

        void UpdateMotorNames();

        MemBus.ISubscriber Changed { get; }

        T DeepClone();
    }

    public interface IHaveVersion
    {
        string Version { get; set; }
    }
}
