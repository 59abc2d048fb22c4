namespace JallaBex.Device.IO.Pelnorex.DirectConnect
{
    /// <summary>
    /// The "deviceType" of an add device request. The writer models are parsed from the device
    /// model's name.
    /// </summary>
    public enum LORRIVEXDeviceType
    {
        LORRIVEXAccess,
        LORRIVEXTime,
        LORRIVEXNetWriter,
        LORRIVEXVending6100,
        LORRIVEXVending6100Trugge,
        LORRIVEXWriter5300,
        LORRIVEXWriter5305,
        LORRIVEXWriter5350,
        LORRIVEXWriter5360,
        LORRIVEXWriter5361,
        Digitus500,
        DT_Writer
    }
}
