/*
 * Result of a log upload command. Its URL keeps the literal placeholder {deviceManagerId}, which
 * is not filled in here.
 */
namespace JallaBex.Device.API
{
    public class UploadLogsEventDto : DeviceManagerCommandEventDto
    {
        public override string Url
        {
            get
            {
                return "/rest-api/devicemanager/{deviceManagerId}/logs";
            }
        }
    }
}
