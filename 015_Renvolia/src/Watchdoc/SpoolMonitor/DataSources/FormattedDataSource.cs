/*
 * Validates free-text codes against a format read from the formatted child config node.
 * RefreshInternal, run by Init, turns text-format with min-size/max-size, or regex-pattern, into
 * size bounds and a compiled Regex. ValidateInternal applies that Regex after its null and length
 * checks.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Renvolia.Configuration;
using Renvolia.Diagnostics;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Tools;

namespace Renvolia.Watchdoc.SpoolMonitor.DataSources
{
	public class FormattedDataSource : DataSourceBase
	{
		#region TextFormat Constants...

		public enum TextFormat
		{
			Any = 0,
			Alpha,
			AlphaNum,
			Num,
			Identifier,
			Regex
		}

		private const string RxNum = "[0-9]";
		private const string RxAlpha = "[A-Za-z]";
		private const string RxAlphaNum = "[0-9A-Za-z]";
		private const string RxIdentifier = @"[0-9A-Za-z_\-]";

		#endregion

		public FormattedDataSource(DataSourceManager manager, string xpath)
			: base(manager, xpath, "formatted")
		{
			m_configFormatted = Config.GetConfigNode(m_xpath + @"/" + "formatted");
		}

		private ConfigNode m_configFormatted;

		protected override void RefreshInternal()
		{
			string formatStr = m_configFormatted.GetString("text-format", null);
			// An empty text-format means Any. Other names are parsed case-insensitively, and an
			// unknown name makes Enum.Parse throw.
			this.Format = string.IsNullOrEmpty(formatStr) ? TextFormat.Any : (TextFormat)Enum.Parse(typeof(TextFormat), formatStr, true);

			// Reset first so that a reload never keeps bounds or a Regex from an earlier format.
			this.MaxSize = this.MinSize = 0;
			this.RegularExpression = null;

			if (this.Format == TextFormat.Regex)
			{ //A regexpattern:
				// In Regex mode the sizes stay 0. The pattern is used unanchored, so a substring
				// match passes.
				string pattern = m_configFormatted.GetString("regex-pattern", null);
				const RegexOptions options = RegexOptions.Compiled;
				this.RegularExpression = new Regex(pattern, options);
			}
			else
			{ //Try a formatter...
				this.MinSize = m_configFormatted.GetInt("min-size", 0);
				this.MaxSize = m_configFormatted.GetInt("max-size", 0);

				// A max below the min is raised to the min: min 5 and max 3 gives {5,5}.
				if (this.MaxSize > 0 && this.MaxSize < this.MinSize)
				{
					this.MaxSize = this.MinSize;
				}

				string pattern = null;

				switch (this.Format)
				{
					case TextFormat.Num:
						pattern = RxNum;
						break;
					case TextFormat.Alpha:
						pattern = RxAlpha;
						break;
					case TextFormat.AlphaNum:
						pattern = RxAlphaNum;
						break;
					case TextFormat.Identifier:
						pattern = RxIdentifier;
						break;
				}
				if (pattern != null)
				{
					// Builds the quantifier: min 2 and max 6 gives [0-9]{2,6}, min 2 alone gives
					// {2,}, and max 6 alone gives {0,6}. Any has no character class, so only the
					// sizes apply.
					if (this.MinSize > 0)
					{
						if (this.MaxSize > 0)
						{
							pattern = pattern + @"{" + this.MinSize + @"," + this.MaxSize + @"}";
						}
						else
						{
							pattern = pattern + @"{" + this.MinSize + @",}";
						}
					}
					else if (this.MaxSize > 0)
					{
						pattern = pattern + @"{0," + this.MaxSize + @"}";
					}
					// The anchors force a whole-value match: ^[0-9]{2,6}$ rejects '12a'.
					this.RegularExpression = new Regex(@"^" + pattern + @"$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
				}
			}
		}

		public override DataSourceKind Kind => DataSourceKind.FreeText;

		public TextFormat Format { get; private set; }

		public int MinSize { get; private set; }

		public int MaxSize { get; private set; }

		public Regex RegularExpression { get; private set; }

		public override SourceType SourceType => SourceType.Formatted;

		/// <summary>
		/// Returns the index of the first character of value found in allowed, or -1: 'ab-c' with
		/// '-' gives 2.
		/// </summary>
		protected static int CheckDoesNotContain(string value, char[] allowed)
		{
			for (int i = 0; i < value.Length; i++)
			{
				foreach (char c in allowed)
				{
					if (value[i] == c)
					{
						return i;
					}
				}
			}
			return -1;
		}

		protected override ValidationError ValidateInternal(string value, IDataSourceView userView = null)
		{
			if (userView?.Token is not null && this.CanFilterCodesPerUser)
			{
				throw new NotSupportedException("User filtering is not supported on formatted data sources");
			}

			if (value == null) return ValidationError.Missing;
			// With a minimum set, an empty value reports Missing and a shorter one reports
			// TooSmall: with min 3, 'ab' gives TooSmall.
			if (this.MinSize > 0 && value.Length < this.MinSize)
			{
				return value.Length != 0 ? ValidationError.TooSmall : ValidationError.Missing; //A null value is also in error!
			}
			if (this.MaxSize > 0 && value.Length > this.MaxSize) return ValidationError.TooLong;
			if ((this.RegularExpression != null) && !this.RegularExpression.IsMatch(value)) return ValidationError.InvalidFormat;

			return ValidationError.None;
		}
	}
}
