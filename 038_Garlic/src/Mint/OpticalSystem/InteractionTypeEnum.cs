namespace Mint.OpticalSystem
{

    /// <summary>
    /// Stored as ints, so members must not be reordered or renumbered.
    /// </summary>
    public enum InteractionTypeEnum
    {
        //NOT TO CHANGE THE ORDER! //data are saved as ints! movingInteractionIndex
        NON = 0,
        SIG = 1,
        IDL = 2,
        SH = 3,
        TH = 4,
        SF = 5,
        DFG = 6,
        DFX = 7,
        DFP = 8,
        DFM = 9,
        ArbitraryOut = 10,

        // Not saved in fdata
        Other = 10000
    }

}
