/*
 * Static holder for one shared field and one per-thread stream.
 */
using System;

#pragma warning disable 1591

internal static class StreamContext
{
	private static ae.a.n state;
	/// <summary>
	/// Each thread sees its own copy, null until that thread assigns it.
	/// </summary>
	[ThreadStatic]
	private static System.IO.Stream currentStream;
}

#pragma warning restore 1591
