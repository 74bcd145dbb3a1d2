/*
 * Checks which agent type names need a NetPod box id: the two embedded agents listed do not, the
 * Canon and Kyocera ones do, and a name that is no agent throws.
 */
using System;
using Renvolia.Watchdoc.SpoolMonitor.WES;
using Xunit;

namespace Renvolia.Tests.WES
{
	/// <summary>Which WES agents the queue installer declares with a NetPod box id</summary>
	public class WesHelperTests
	{
		[Fact]
		public void NetPod_Box_Id_Is_Required_Except_For_The_Listed_Embedded_Agents()
		{
			Assert.False(WesHelper.WesRequiresNetpodBoxId("WesKMOpenAPI"));
			Assert.False(WesHelper.WesRequiresNetpodBoxId("WesEpsonHello"));
			Assert.True(WesHelper.WesRequiresNetpodBoxId("WesCanonMEAP"));
			Assert.True(WesHelper.WesRequiresNetpodBoxId("WesKyoceraHyPAS"));
			Assert.Throws<InvalidOperationException>(() => WesHelper.WesRequiresNetpodBoxId("NotAnAgent"));
		}
	}
}
