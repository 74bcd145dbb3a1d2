/*
 * Fluent setters for every property of the mail builder. Each assigns its argument and returns the
 * same instance, so a full mail block can be built in one chained expression.
 */
using Renvolia.Watchdoc.SpoolMonitor.WES.Scan;

namespace Renvolia.Watchdoc.Configuration
{
	public static class ScanDestinationMailBuilderExtensions
	{
		/// <summary>
		/// No argument is checked here. A null value assigned to one of the single-value properties
		/// makes AppendXml fail later, because it writes those properties unconditionally.
		/// </summary>
		public static ScanDestinationMailBuilder UsingAddMeInCopy(this ScanDestinationMailBuilder builder, DefaultValue value)
		{
			builder.AddMeInCopy = value;
			return builder;
		}
		public static ScanDestinationMailBuilder UsingBodyMessage(this ScanDestinationMailBuilder builder, DefaultValue value)
		{
			builder.BodyMessage = value;
			return builder;
		}
		/// <summary>
		/// A null list is accepted: AppendXml then leaves out the to-mails element entirely.
		/// </summary>
		public static ScanDestinationMailBuilder UsingToMails(this ScanDestinationMailBuilder builder, DefaultValueList valueList)
		{
			builder.ToMails = valueList;
			return builder;
		}
		public static ScanDestinationMailBuilder UsingFromMe(this ScanDestinationMailBuilder builder, DefaultValue value)
		{
			builder.FromMe = value;
			return builder;
		}
		public static ScanDestinationMailBuilder UsingMailObject(this ScanDestinationMailBuilder builder, DefaultValue value)
		{
			builder.MailObject = value;
			return builder;
		}
		public static ScanDestinationMailBuilder UsingFileName(this ScanDestinationMailBuilder builder, DefaultValue value)
		{
			builder.FileName = value;
			return builder;
		}

		public static ScanDestinationMailBuilder UsingCopyMails(this ScanDestinationMailBuilder builder, DefaultValueList valueList)
		{
			builder.CopyMails = valueList;
			return builder;
		}

		public static ScanDestinationMailBuilder UsingFilesMaxSize(this ScanDestinationMailBuilder builder, DefaultValue value)
		{
			builder.FilesMaxSize = value;
			return builder;
		}
	}
}
