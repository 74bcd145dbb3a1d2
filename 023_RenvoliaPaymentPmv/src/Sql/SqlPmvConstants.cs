/*
 * Holds the known schema versions and the ordinal position of each column in the account and
 * pre-authorization result rows, so readers can fetch values by index.
 */
namespace Renvolia.Payment.Pmv.Sql
{
	public enum PmvDbVersion
	{
		/// <summary>
		/// Zero is the enum default, so an unset version reads as Invalid.
		/// </summary>
		Invalid = 0,
		Version45 = 45,
		Version51 = 51,
	}

	/// <summary>
	/// These ordinals must match the column order of the queries that read accounts.
	/// </summary>
	internal static class SqlPmvFieldIndex
	{
		public const int pmvID				= 0;
		public const int pmvTYPE			= 1;
		public const int pmvCODE			= 2;
		public const int pmvMODE			= 3;
		public const int pmvNAME			= 4;
		public const int pmvDOMAIN			= 5;
		public const int pmvUSER			= 6;
		public const int pmvLOCKED			= 7;
		public const int pmvMASTER			= 8;
		public const int pmvVALUE			= 9;
		public const int pmvPREVIOUSVALUE	= 10;
		public const int pmvTOTALUSED		= 11;
		public const int pmvQUOTA			= 12;
		public const int pmvMARGE			= 13;
		public const int pmvLASTOPERATION	= 14;
		public const int pmvLASTTRANSACTION	= 15;
		public const int pmvLASTRESET		= 16;
		public const int pmvNEXTRESET		= 17;
		public const int pmvEXPIRATIONDATE  = 18;
		public const int pmvGROUP			= 19;
		public const int pmvFULLNAME		= 20;
	}

	/// <summary>
	/// SqlPmvPreAuthorization reads and casts rows by these ordinals, so a change in column order
	/// breaks its casts.
	/// </summary>
	internal static class SqlPreAuthorizationsFieldIndex
	{
		public const int preauthID = 0;
		public const int preauthKEY = 1;
		public const int preauthDATE = 2;
		public const int preauthUSER = 3;
		public const int preauthPMVID = 4;
		public const int preauthAMOUNT = 5;
	}
}
