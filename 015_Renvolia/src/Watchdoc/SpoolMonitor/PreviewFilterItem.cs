/*
 * Immutable pair of a preview filter type and its string parameter. Both fields are set once by
 * the constructor.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using Renvolia;
using Renvolia.Tools;
using Renvolia.Collections;

namespace Renvolia.Watchdoc.SpoolMonitor
{
	[DebuggerDisplay("{Type} = {Param}")]
	public struct PreviewFilterItem
	{
		public readonly PreviewFilterType Type;
		public readonly string Param;

		public PreviewFilterItem(PreviewFilterType type, string prm)
		{
			this.Type = type;
			this.Param = prm;
		}
	}
}
