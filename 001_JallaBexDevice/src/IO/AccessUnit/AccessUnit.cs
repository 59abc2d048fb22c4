/*
 * Enumerations of discrete states and outcomes for access units: call direction and progress,
 * registration, card reading, digital input and output levels, audio test results and hangup
 * causes.
 */
namespace JallaBex.Device.IO.AccessUnit
{
    #region ENUMERATION

    public enum AudioTestResult
    {
        Passed,
        Failed
    }

    public enum CallDirection
    {
        Incoming,
        Outgoing
    }

    public enum CallState
    {
        Connecting,
        Ringing,
        Connected,
        Terminated
    }

    public enum CardDirection
    {
        In,
        Out,
        Any
    }

    public enum CardReaderType
    {
        Internal,
        External
    }

    public enum DeviceState
    {
        Startup
    }

    /// <summary>
    /// Causes for a call ending, from an ordinary hangup through refusal and no answer to failure.
    /// </summary>
    public enum HangupReason
    {
        Normal,
        Busy,
        Rejected,
        NoAnswer,
        NoResponse,
        CompletedElsewhere,
        Failure
    }

    public enum InputState
    {
        In,
        Out
    }

    public enum OutputState
    {
        On,
        Off
    }

    public enum RegistrationState
    {
        Registering,
        Registered,
        Unregistering,
        Unregistered
    }

    #endregion
}
