/*
 * Two clean-up modes numbered 0 and 1; the default is OnlyEmptyDirectories.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
  public enum LibraryCleanUpMode
  {
    OnlyEmptyDirectories,
    Recursive,
  }
}
