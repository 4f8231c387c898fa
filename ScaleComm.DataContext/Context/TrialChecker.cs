/*
 * Empty class with no members, so it adds no behavior.
 */
using ScaleComm.DataContext.Enumerations;

namespace ScaleComm.DataContext.Context
{
	public class TrialChecker
	{
	}
}
