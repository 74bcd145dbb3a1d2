/*
 * Adds a fluent setter that assigns the mail block and returns the same destination builder for
 * chaining.
 */
namespace Renvolia.Watchdoc.Configuration
{
	public static class ScanDestinationBuilderExtensions
	{
		public static ScanDestinationBuilder WithMail(this ScanDestinationBuilder builder, ScanDestinationMailBuilder mail)
		{
			builder.Mail = mail;
			return builder;
		}
	}
}
