/*
 * Immutable billing record that checks its own fields and writes them as a Billing/Address XML
 * document through CrystalXmlBuilder. ToXml asserts the six mandatory fields, then checks the
 * length and format of each non-empty field, reporting problems through Contract.Assert and
 * Contract.Fail, and only then builds the XML. Optional fields appear in the output only when they
 * hold a value.
 */
using Renvolia;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization.Xml;
using System.Text.RegularExpressions;

namespace Renvolia.Watchdoc.Quotas
{
	public sealed record class PayBoxBillingInfos
	{
		public string CompanyName { get; init; }

		public string Title { get; init; }

		public string FirstName { get; init; }

		public string LastName { get; init; }

		public string Address1 { get; init; }

		public string Address2 { get; init; }

		public string ZipCode { get; init; }

		public string City { get; init; }

		public string CountryCode { get; init; }

		public string CountryCodeHomePhone { get; init; }

		public string HomePhone { get; init; }

		public string CountryCodeMobilePhone { get; init; }

		public string MobilePhone { get; init; }

		public string Custom { get; init; }

		public CrystalXmlBuilder ToXml()
		{
			// Mandatories
			Contract.Assert(!string.IsNullOrEmpty(this.FirstName), "Property FirstName is mandatory.");
			Contract.Assert(!string.IsNullOrEmpty(this.LastName), "Property LastName is mandatory.");
			Contract.Assert(!string.IsNullOrEmpty(this.Address1), "Property Address1 is mandatory.");
			Contract.Assert(!string.IsNullOrEmpty(this.ZipCode), "Property ZipCode is mandatory.");
			Contract.Assert(!string.IsNullOrEmpty(this.City), "Property City is mandatory.");
			Contract.Assert(!string.IsNullOrEmpty(this.CountryCode), "Property CountryCode is mandatory.");

			// Length and format
			if (!string.IsNullOrEmpty(CompanyName) && (CompanyName.Length > 50)) Contract.Fail("Property CompanyName cannot exceed 50 characters.");
			if (!string.IsNullOrEmpty(Title) && (Title.Length > 20)) Contract.Fail("Property Title cannot exceed 20 characters.");
			// Length checks only run on non-empty values; the mandatory fields were already
			// asserted non-empty above.
			if (!string.IsNullOrEmpty(FirstName) && (FirstName.Length > 30)) Contract.Fail("Property FirstName cannot exceed 30 characters.");
			if (!string.IsNullOrEmpty(LastName) && (LastName.Length > 30)) Contract.Fail("Property LastName cannot exceed 30 characters.");
			if (!string.IsNullOrEmpty(Address1) && (Address1.Length > 50)) Contract.Fail("Property Address1 cannot exceed 50 characters.");
			if (!string.IsNullOrEmpty(Address2) && (Address2.Length > 50)) Contract.Fail("Property Address2 cannot exceed 50 characters.");
			if (!string.IsNullOrEmpty(ZipCode) && (ZipCode.Length > 16)) Contract.Fail("Property ZipCode cannot exceed 16 characters.");
			if (!string.IsNullOrEmpty(City) && (City.Length > 50)) Contract.Fail("Property City cannot exceed 50 characters.");
			if (!string.IsNullOrEmpty(CountryCode))
			{
				if (CountryCode.Length > 3) Contract.Fail("Property CountryCode cannot exceed 3 characters.");
				// Must be exactly three digits: "123" passes, while "12", "1234" or letters fail;
				// the length check above gives a clearer message for long values.
				if (!Regex.IsMatch(CountryCode, "^[0-9]{3}$")) Contract.Fail("Property CountryCode does not respect the expected format.");
			}
			if (!string.IsNullOrEmpty(CountryCodeHomePhone))
			{
				if (CountryCodeHomePhone.Length > 4) Contract.Fail("Property CountryCodeHomePhone cannot exceed 4 characters.");
				// Needs one plus sign followed by two or three digits: "+12" and "+123" pass, "12"
				// and "+1" fail.
				if (!Regex.IsMatch(CountryCodeHomePhone, "^[+]{1}[0-9]{2,3}$")) Contract.Fail("Property CountryCodeHomePhone does not respect the expected format.");
			}
			if (!string.IsNullOrEmpty(HomePhone))
			{
				if (HomePhone.Length > 10) Contract.Fail("Property HomePhone cannot exceed 10 characters.");
				// Digits only, up to ten, so a number written with spaces or dots fails.
				if (!Regex.IsMatch(HomePhone, "^[0-9]{0,10}$")) Contract.Fail("Property HomePhone does not respect the expected format.");
			}
			if (!string.IsNullOrEmpty(CountryCodeMobilePhone))
			{
				if (CountryCodeMobilePhone.Length > 4) Contract.Fail("Property CountryCodeMobilePhone cannot exceed 4 characters.");
				if (!Regex.IsMatch(CountryCodeMobilePhone, "^[+]{1}[0-9]{2,3}$")) Contract.Fail("Property CountryCodeMobilePhone does not respect the expected format.");
			}
			if (!string.IsNullOrEmpty(MobilePhone))
			{
				if (MobilePhone.Length > 10) Contract.Fail("Property MobilePhone cannot exceed 10 characters.");
				if (!Regex.IsMatch(MobilePhone, "^[0-9]{0,10}$")) Contract.Fail("Property MobilePhone does not respect the expected format.");
			}
			if (!string.IsNullOrEmpty(Custom) && (Custom.Length > 500)) Contract.Fail("Property Custom cannot exceed 500 characters.");

			// Build XML
			var xml = new CrystalXmlBuilder();
			// The declaration is written as a raw line first, so it comes before the root element.
			xml.WriteLine(@"<?xml version=""1.0"" encoding=""UTF-8""?>")
			   .BeginElement("Billing")
			   .BeginElement("Address");

			// Optional fields are written only when non-empty, while mandatory ones below are
			// written unconditionally; the call order sets the element order in the output.
			if (!string.IsNullOrEmpty(CompanyName)) xml.WriteField("CompanyName", CompanyName);
			if (!string.IsNullOrEmpty(Title)) xml.WriteField("Title", Title);
			xml.WriteField("FirstName", FirstName);
			xml.WriteField("LastName", LastName);
			xml.WriteField("Address1", Address1);
			if (!string.IsNullOrEmpty(Address2)) xml.WriteField("Address2", Address2);
			xml.WriteField("ZipCode", ZipCode);
			xml.WriteField("City", City);
			xml.WriteField("CountryCode", CountryCode);
			if (!string.IsNullOrEmpty(CountryCodeHomePhone)) xml.WriteField("CountryCodeHomePhone", CountryCodeHomePhone);
			if (!string.IsNullOrEmpty(HomePhone)) xml.WriteField("HomePhone", HomePhone);
			if (!string.IsNullOrEmpty(CountryCodeMobilePhone)) xml.WriteField("CountryCodeMobilePhone", CountryCodeMobilePhone);
			if (!string.IsNullOrEmpty(MobilePhone)) xml.WriteField("MobilePhone", MobilePhone);
			if (!string.IsNullOrEmpty(Custom)) xml.WriteField("Custom", Custom);

			// Elements are closed in the reverse order of opening: Address first, then Billing.
			xml.EndElement("Address")
			   .EndElement("Billing");

			return xml;
		}
	}
}
