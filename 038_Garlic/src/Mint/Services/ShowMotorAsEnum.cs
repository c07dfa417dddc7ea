namespace Mint.Services
{
    /// <summary>
    /// How a motor is shown. DecideYourself lets the program choose from the number of named
    /// positions.
    /// </summary>
    public enum ShowMotorAsEnum
    {
        Default,
        DoubleValueSlider,
        NamedPositionsToggleButtons,
        NamedPositionsComboBox,
        DecideYourself
    }
}
