namespace JallaBex.Device.IO
{
    /// <summary>
    /// The Mifare card types of the Pelnorex readers, by their numeric values.
    /// </summary>
    public enum MifareCardType
    {
        Ultralight = 0,
        Classic1K = 1,
        Classic4K = 2,
        PlusSL22k = 3,
        PlusSL24k = 4,
        PlusSL3 = 5,
        Desfire = 6,
        VirtualCard = 7,
        ISO14443MifareCard = 8,
        UnknwonMifareCard = 255
    }
}
