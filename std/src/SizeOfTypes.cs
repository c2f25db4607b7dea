using System.Runtime.InteropServices;

/// <summary>
/// Size pads the struct to 24 bytes; the lone long field only forces 8-byte alignment.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct LibraryTypeFolderObject
{
  private long alignmentMember;
}

namespace std
{
  /// <summary>
  /// Same opaque-block pattern, sized to 72 bytes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 72)]
  internal struct ios_base
  {
    private long alignmentMember;
  }
}
