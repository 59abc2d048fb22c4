/*
 * Response base that adds a LoggedIn flag.
 */
namespace JallaBex.Device.IO.Pelnorex.Json
{
    public abstract class BaseAuthenticationResponse : BaseResponse
    {
        public bool LoggedIn { get; set; }
    }
}
