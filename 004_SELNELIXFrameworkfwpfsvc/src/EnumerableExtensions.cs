/*
 * Lets foreach and LINQ treat a null sequence as empty instead of throwing.
 */
using System.Collections.Generic;
using System.Linq;

namespace SELNELIXFramework.fwpfsvc
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// nullのシーケンスを空のシーケンスとして返す
		/// </summary>
		public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> source)
		{
			return source ?? Enumerable.Empty<T>();
		}
	}
}
