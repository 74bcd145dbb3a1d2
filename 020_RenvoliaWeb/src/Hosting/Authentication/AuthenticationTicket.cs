/*
 * Pairs a claims identity with its authentication properties, and renders both as readable text
 * for diagnostics.
 */
using System.Security.Claims;
using System.Text;
using Renvolia.Serialization.Json;

namespace Renvolia.Web.Hosting.Authentication
{
	public sealed class AuthenticationTicket
	{
		public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
		{
			Identity = identity;
			// Properties is never null, so Dump can read Properties.Items without a check.
			// Identity, by contrast, may stay null.
			Properties = properties ?? new AuthenticationProperties(JsonObject.Empty);
		}

		public ClaimsIdentity Identity { get; }

		public AuthenticationProperties Properties { get; }

		public string Dump()
		{
			var sb = new StringBuilder();
			sb.Append("- Identity: ");
			if (this.Identity == null)
			{
				sb.AppendLine("null");
			}
			else
			{
				sb.AppendLine(this.Identity.Name);
				foreach (var claim in this.Identity.Claims)
				{
					sb.Append("  > ").AppendLine(claim.ToString());
				}
			}
			sb.AppendLine("- Properties:");
			sb.Append(CrystalJson.Dump(this.Properties.Items));

			return sb.ToString();
		}
	}
}
