using System.ComponentModel;

namespace JallaBex.Device.IO.Smartcard
{
  /// <summary>
  /// A card type that handles a card put on the reader; setting Handled stops further handling.
  /// </summary>
  public interface ISmartcard
  {
    void OnCardDetected(HandledEventArgs e);
  }
}
