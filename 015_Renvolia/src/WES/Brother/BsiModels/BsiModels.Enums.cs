namespace Renvolia.WES.Brother.BsiModels
{
	/// <summary>
	/// Numbers are explicit, and the default value 0 is Head.
	/// </summary>
	public enum CursorPos
	{
		/// <summary>
        /// Specify the cursor at the top of the text when the edited value is displayed on the uiEdit component. <br />
        /// The cursor behavious the same as the MFP's behavious.
        /// </summary>
        Head = 0,
        
		/// <summary>
		/// Specify the cursor at the end of the text when the edited value is displayed on the uiEdit component. <br />
		/// The cursor behavious the same as the MFP's behavious.
		/// </summary>
		Tail = 1,
	}


	/// <summary>
	/// The default 0 is UpperCase. EnvDependent leaves the choice to the device and never includes
	/// the space character.
	/// </summary>
	public enum LetterType
	{
		/// <summary>Alphabet large letters</summary>
		UpperCase = 0,
		/// <summary>Alphabet small characters</summary>
		LowerCase = 1,
		/// <summary>Arabic number</summary>
		Numeric = 2,
		/// <summary>Code or symbol</summary>
		Glyph = 3,
		/// <summary>It is not decided by LetterType. One that is decided by environment-dependent items such as OS font settings of the device. EnvDependent does not include space character.</summary>
		EnvDependent = 4
	}


	public enum OperationType
	{
		/// <summary>The operation is submit. </summary>
		Submit = 0,
		/// <summary>The operation is skip go.</summary>
		SkipGo = 1,
		/// <summary>The operation is back.</summary>
		Back = 2,
		/// <summary>The operation is skip.</summary>
		Skip = 3,
		/// <summary>The operation is custom.</summary>
		Custom = 6,
		/// <summary>The ioperation is prev.</summary>
		Prev = 4,
		/// <summary>The operation is next.</summary>
		Next = 5
	}

	/// <summary>
	/// The default value 0 is Top.
	/// </summary>
	public enum SelectionDisplay
	{
		/// <summary>
        /// Display selected text on the top of txtCurrent component.
		/// </summary>
        Top = 0,

		/// <summary>
		/// Display selected text on the bottom of txtCurrent component.
		/// </summary>
		Bottom = 1,
	}

	/// <summary>
	/// Levels rise with severity: Normal 0, Warning 1, Error 2. A default value is Normal.
	/// </summary>
	public enum UiInfoLevel
	{
		/// <summary>
        /// Specify that displayed information is normal character string.
        /// </summary>
        Normal = 0,

		/// <summary>
        /// Specify that displayed information is warning encoded character string.<br />
        /// This attibute causes using warning color.
        /// </summary>
        Warning = 1,

		/// <summary>
        /// Specify that displayed information is error encoded character string.<br />
        /// This attribute causes using error color.
        /// </summary>
        Error = 2,
	}


}
