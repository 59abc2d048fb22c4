namespace JallaBex.Device.IO.Pelnorex.DirectConnect
{
    /// <summary>
    /// The "CardType" of a card identification; it also names the carrier of a locker segment.
    /// </summary>
    public enum LORRIVEXCardType
    {
        Mifare,
        Legic,
        ISO,
        Barcode
    }
}
