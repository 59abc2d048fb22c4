namespace JallaBex.Device.IO.Pelnorex.G7
{
    /// <summary>
    /// The application state set with App.SetAppState.
    /// </summary>
    public enum AppState
    {
        Idle
    }
}
