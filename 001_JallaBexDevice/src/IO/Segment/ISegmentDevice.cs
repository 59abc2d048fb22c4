namespace JallaBex.Device.IO.Segment
{
  /// <summary>
  /// A transponder reader that reads and writes a whole segment at once.
  /// </summary>
  public interface ISegmentDevice
  {
    byte[] ReadSegment();

    void WriteSegment(byte[] data);
  }
}
