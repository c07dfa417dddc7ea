/*
 * Gives Interaction an InputWavelength extension that returns the Input of its first input point.
 */
using System.Linq;
using Mint.OpticalSystem;

namespace LightComposer
{
    public static class InteractionExtensions
    {
        public static double InputWavelength(this Interaction interaction)
        {
            // First() throws when InputPoints is empty.
            return interaction.InputPoints.First().Input;
        }
    }
}
