/*
 * Two choices, String and Value, for how an enum appears in JSON.
 */
namespace JallaBex.Device.IO
{
    public enum JsonEnumType
    {
        String,
        Value
    }
}
