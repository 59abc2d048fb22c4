namespace JallaBex.Device.IO.Segment
{
  /// <summary>
  /// A transponder reader that reads and writes whole blocks.
  /// </summary>
  public interface IBlockDevice
  {
    byte[] ReadBlock(byte address);

    void WriteBlock(byte address, byte[] data);
  }
}
