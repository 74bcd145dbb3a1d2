/*
 * Holds the claim type string that grants permission to see a password.
 */
using System.Security.Cryptography.X509Certificates;

namespace Renvolia.Watchdoc.SpoolMonitor.Certificates
{
	public static class ACLClaims
	{
		public static string CanSeePasswordClaim = "http://www.renvolia.com/claims/acl/canseepassword";
	}
}
