/*
 * Names eight object kinds, Udt through OtherDb, valued zero to seven.
 */
namespace Siemens.TiaPortal.OpennessApi16.Implementations;

public enum EnumType
{
	Udt,
	GlobalDb,
	InstanceDb,
	Fc,
	Fb,
	Ob,
	TagTable,
	OtherDb
}
