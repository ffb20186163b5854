namespace Renrebex.Studio.Platform
{
  /// <summary>
  /// Numbers are set explicitly, so reordering members keeps each value.
  /// </summary>
  public enum LicenseType
  {
    Invalid = 0,
    Community = 1,
    Unused = 2,
    Standard = 3,
    Trial = 4,
    Emergency = 5,
    Enterprise = 6,
    Desktop = 7,
    Dev = 8
  }
}
