using System;

namespace Renvolia.Web.Mvc.Security
{

	/// <summary>Marque un controlleur ou une méthode comme exigeant un authentification&gt;</summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple=false)]
	public class MvcSecurityAttribute : Attribute
	{
		private MvcSecurityMode m_mode;

		/// <summary>
		/// Used only by Pack to build a merged attribute.
		/// </summary>
		private MvcSecurityAttribute()
		{ }

		/// <summary>Marque un controlleur ou une méthode comme exigeant un authentification&gt;</summary>
		public MvcSecurityAttribute(MvcSecurityMode mode)
		{
			m_mode = mode;
		}

		public MvcSecurityMode Mode
		{
			get { return m_mode; }
			set { m_mode = value; }
		}

		/// <summary>
		/// Combines the security attributes that apply at several levels. Null or empty input gives
		/// null, and a single entry is returned as is.
		/// </summary>
		internal static MvcSecurityAttribute Pack(MvcSecurityAttribute[] stack)
		{
			if (stack == null || stack.Length == 0) return null;
			if (stack.Length == 1) return stack[0];

			var result = new MvcSecurityAttribute();
			// The loop runs backwards, so the non-Default mode with the lowest index is written
			// last and wins.
			for(int i= stack.Length - 1; i>=0; i--)
			{
				if (stack[i].Mode != MvcSecurityMode.Default) result.Mode = stack[i].Mode;
			}
			return result;
		}
	}

	/// <summary>Marks a controller method or type as requiring an authenticated user.</summary>
	public class AuthorizeAttribute : MvcSecurityAttribute
	{
		public AuthorizeAttribute() : base(MvcSecurityMode.Required)
		{ }
	}

	/// <summary>Marks a controller method or type as not requiring any authentication.</summary>
	public class AllowAnonymousAttribute : MvcSecurityAttribute
	{
		public AllowAnonymousAttribute() : base(MvcSecurityMode.Anonymous)
		{ }
	}

}
