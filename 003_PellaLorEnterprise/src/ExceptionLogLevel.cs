/*
 * Four exception log levels, ordered by number from Any (0) to Important (3).
 */
namespace PellaLor.Enterprise
{
	public enum ExceptionLogLevel
	{
		Any = 0,
		Verbose = 1,
		Medium = 2,
		Important = 3
	}
}
