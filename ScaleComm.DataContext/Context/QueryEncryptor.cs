/*
 * Empty class with no members, so it adds no behavior.
 */
using System.Data.Entity.Infrastructure.Interception;
using System.Data.Common;

namespace ScaleComm.DataContext.Context
{
	public class QueryEncryptor
	{
	}
}
