namespace JallaBex.Device.IO.Pelnorex.G7
{
    /// <summary>
    /// The "MT" of the G7 envelope.
    /// </summary>
    public enum MessageType
    {
        Request,
        Response,
        Event
    }
}
