/*
 * Chains the loaded optical devices and turns a requested output wavelength and interaction string
 * into motor positions. CalculateMotorPositionValues first feeds every device's neutral positions
 * to a MotorPositionsSolver. It then walks from the device the interaction string reaches back
 * down to device 0, evaluating each device's interaction at the current wavelength and including
 * its motor values. After each step, the wavelength becomes that interaction's input wavelength,
 * and the value left after device 0 is returned as the required pump wavelength.
 */
using System.Collections;

namespace WinTopas3Curves
{
  public class OpticalSystem
  {
    #region Properties

    /// <summary>
    /// The array position serves as the device index in the calculation; null entries are allowed
    /// and are skipped.
    /// </summary>
    public OpticalDevice[] OpticalDevices { get; set; }

    #endregion

    #region Constructors

    public OpticalSystem()
    {
      // With no devices, every calculation fails with the message that more devices need to be
      // loaded.
      OpticalDevices = new OpticalDevice[0];
    }

    #endregion

    #region Interface

    public string[] GetOutputInteractionTypes(double outputWavelength)
    {
      ArrayList matchingInteractionsArray = new ArrayList();

      foreach (OpticalDevice opticalDevice in OpticalDevices)
      {
        if (opticalDevice != null)
          foreach (string interactionString in opticalDevice.CanSetOutput(outputWavelength))
            matchingInteractionsArray.Add(interactionString);
      }

      // Empty when no device matches the wavelength.
      return matchingInteractionsArray.ToArray(typeof(string)) as string[];
    }

    public MotorPositionValue[] CalculateMotorPositionValues(double outputWavelength, string interactionType, out bool isError, out string errorMessage, out double requiredPumpWavelength)
    {
      // verify the interaction makes sense at the available optical devices
      int deviceIndex = InteractionStringHelper.CalculateDeviceIndex(interactionType);

      // Example: "B3-W" gives index 1, so at least two device slots are needed.
      if (deviceIndex >= OpticalDevices.Length)
      {
        errorMessage = "Interaction " + interactionType + " requires " + (deviceIndex + 1) + " optical devices to be loaded.";
        isError = true;
        requiredPumpWavelength = -1;
        return null;
      }

      MotorPositionsSolver solver = new MotorPositionsSolver();

      // keep track of the output and input wavelength
      double currentIntermediateWavelength = outputWavelength;

      foreach (OpticalDevice opticalDevice in OpticalDevices)
      {
        if (opticalDevice != null)
        {
          // write the neutral positions of all optical devices
          foreach (NeutralPosition neutralPosition in opticalDevice.NeutralPositions)
            solver.IncludeNeutralPosition(neutralPosition.MotorIndex, opticalDevice.Index, neutralPosition.PositionIfUnused);
        }
      }

      // Device i gets its own segment: for "B3-W", i = 1 looks up "B3-W" on device 1, and i = 0
      // looks up "W" on device 0.
      for (int i = deviceIndex; i >= 0; i--)
      {
        // shrink the interaction description string to match the current device string format
        interactionType = InteractionStringHelper.ShrinkForSpecificDevice(interactionType, i);

        // A string starting with NON marks a stage without an interaction, so that device
        // contributes only its neutral positions.
        if (interactionType.IndexOf("NON") == 0)
          continue;

        // A null device slot is treated the same as a missing interaction.
        Interaction interaction = OpticalDevices[i] == null ? null : OpticalDevices[i].GetInteraction(interactionType);

        if (interaction == null)
        {
          isError = true;
          errorMessage = "Interaction " + interactionType + " does not exist in optical device " + i;
          requiredPumpWavelength = -1;
          return null;
        }

        // The last device checks the requested output; every earlier device checks the input
        // wavelength the later device needs.
        if (!interaction.OutputRange.IsInRange(currentIntermediateWavelength))
        {
          isError = true;
          errorMessage = "Interaction " + interaction.Type + " can not provide " + currentIntermediateWavelength + " output";
          requiredPumpWavelength = -1;
          return null;
        }

        // write the required motor values into the positions array, taking care of conflicts
        foreach (MotorPositionValue mpVal in interaction.GetMotorPositionValues(currentIntermediateWavelength))
          solver.IncludePosition(mpVal.MotorIndex, i, mpVal.Value, interaction.GetMotorPosition(mpVal.MotorIndex).ConflictOption);

        // update wavelength
        currentIntermediateWavelength = interaction.GetInputWavelength(currentIntermediateWavelength);
      }

      // Only reached when every stage succeeded; all error paths set this to −1 and return null.
      requiredPumpWavelength = currentIntermediateWavelength;

      isError = false;
      errorMessage = null;

      return solver.GetPositions();
    }

    #endregion
  }
}
