namespace JallaBex.Device.IO.Pelnorex.DirectConnect
{
    /// <summary>
    /// The card type of a NetWriter locker segment ("CType"), by its numeric value; the device
    /// manager only passes it on.
    /// </summary>
    public enum MifareSegmentType
    {
    }
}
