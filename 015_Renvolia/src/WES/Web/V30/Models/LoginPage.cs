namespace Renvolia.WES.Web.V30.Models
{
	/// <summary>Page on which the V3.0 login screen opens</summary>
	public enum LoginPage
	{
		Login,
		LoginPUK,
		LoginLoginPIN,
		LoginLoginPwd,
		AnonymousLogin,
		AltLogin,
		Selfreg,
		SelfregNoReturn,
		SecondAuthentication,
		SelectBillingCode,
	}
}
