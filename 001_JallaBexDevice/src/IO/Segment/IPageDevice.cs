namespace JallaBex.Device.IO.Segment
{
  /// <summary>
  /// A transponder reader that reads and writes pages.
  /// </summary>
  public interface IPageDevice
  {
    byte[] ReadPage(byte address);

    void WritePage(byte address, byte[] data);
  }
}
