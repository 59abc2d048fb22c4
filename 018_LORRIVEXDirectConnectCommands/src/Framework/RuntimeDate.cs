namespace LORRIVEX.Framework.Licencing
{
    /// <summary>
    /// Kind of licence runtime date asked for or set. No caller names a value, so none is listed.
    /// </summary>
    public enum RuntimeDate
    {
    }
}
