/*
 * Gives the current UTC time in milliseconds since the Unix epoch.
 */
using System;

namespace NorroRel
{
	public static class DateTimeHelper
	{
		public static long CurrentUnixTimeMillis()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		}
	}
}
