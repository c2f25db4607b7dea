/*
 * Two dependency modes, Global (0) and Local (1); the default is Global.
 */
namespace Siemens.TiaPortal.OpennessContracts.Enums
{
  public enum LibraryDependenciesMode
  {
    Global,
    Local,
  }
}
