using System.Collections.Generic;

namespace BasicLaserInterface
{
    //Interface definitions for laser control programs
    public interface IBasicLaserControl
    {
        /// <summary>
        /// Return current state of a laser
        /// </summary>
        BasicLaserData GetBasicData();

        /// <summary>
        /// Obtain list of all presets currently stored on the device. This list will be used afterwards to retrieve information about individual presets. Or to 
        /// execute them by name/index
        /// </summary>
        List<GeneralPreset> GetPresets();

        /// <summary>
        /// Prepares laser for diode seeded mode
        /// </summary>
        void GoToStandby();

        /// <summary>
        /// Sets up mode of operation according to predefined parameters.
        /// </summary>
        /// <param name="presetIndex"></param>
        void ExecutePreset(int presetIndex);

        /// <summary>
        /// Will enable output, irrespective of previous state
        /// </summary>
        void EnableOutput();

        /// <summary>
        /// Will disable output, irrespective of previous state
        /// </summary>
        void DisableOutput();

        /// <summary>
        /// Will set output frequency to the selected value.
        /// </summary>
        void SetPPDivider(int value);

        /// <summary>
        /// Will set attenuator to the specified percentage value.
        /// </summary>
        void SetAttenuatorPercentage(double value);

        /// <summary>
        /// Stops lasing and goes to standby/off mode.
        /// This function will disable lasing, and should be used cautiously
        /// </summary>
        void ShutDown();
    }
}
