using JallaBex.Device.API;

namespace JallaBex.Device.IO.Smartcard
{
  /// <summary>
  /// An identity card whose holder data fills the identification event.
  /// </summary>
  public interface IEid : ISmartcard
  {
    void PrepareDto(SmartcardDocumentIdentificationEventDto eventDto);
  }
}
