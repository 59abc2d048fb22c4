namespace JallaBex.Device.IO.Pelnorex.G7
{
    public enum PinType
    {
        Identification
    }
}
