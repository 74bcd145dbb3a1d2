/*
 * Carries a single user id to its view.
 */
using System;

namespace Renvolia.WES.Web.Models
{
	public sealed class UserAuthCheckerViewModel
	{
		public String UserId { get; set; }
	}
}
