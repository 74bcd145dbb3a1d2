namespace Renvolia.Data
{
	/// <summary>
	/// Unknown is -1, so zero and the default value of the enum mean Select.
	/// </summary>
	public enum QueryType
	{
		/// <summary>invalid</summary>
		Unknown = -1,
		/// <summary>SELECT</summary>
		Select = 0,
		/// <summary>INSERT</summary>
		Insert = 1,
		/// <summary>UPDATE</summary>
		Update = 2,
		/// <summary>DELETE</summary>
		Delete = 3,
		/// <summary>CREATE</summary>
		Create = 4,
		/// <summary>DROP</summary>
		Drop = 5,
		/// <summary>EXECUTE</summary>
		Exec = 6,
		/// <summary>TRUNCATE</summary>
		Truncate = 7,
		/// <summary>MERGE</summary>
		Merge = 8,
		/// <summary>Other</summary>
		/// <remarks>Affects the whole database</remarks>
		Other = 9
	}

}
