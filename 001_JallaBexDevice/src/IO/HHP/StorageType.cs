namespace JallaBex.Device.IO.HHP
{
  /// <summary>
  /// Whether a menu command changes the scanner's stored settings or only the running ones.
  /// </summary>
  public enum StorageType
  {
    Permanent,
    Temporary
  }
}
