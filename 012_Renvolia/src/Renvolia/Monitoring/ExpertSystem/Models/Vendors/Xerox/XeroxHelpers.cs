/*
 * Turns Xerox device detail rows into readable text and pulls serial and model tokens out of
 * free-text device descriptions. FormatXeroxHrDetail uses the row's UnitClass to choose which enum
 * the raw Unit integer is read as, then FormatXeroxSubClass builds the line. Both extraction
 * methods look for a keyword without regard to case and return the text after it, up to the next
 * space or the end.
 */
using System;
using SnmpMIB = Renvolia.Tools.Networking.SNMP.SnmpMIB;

namespace Renvolia.Monitoring.ExpertSystem.Models.Vendors.Xerox
{
    public static class XeroxHelpers
    {
        public static string FormatXeroxHrDetail(XeroxHrDevDetail description)
        {
            if (description == null)
                return null;
            
            // A null UnitClass, or a class not listed here, goes to the default branch, which
            // prints UnitClass instead of a unit name.
            switch (description.UnitClass)
            {
              case SnmpMIB.XcmHrDevDetailUnitClass.classGenOptionValueSyntax:
                // When Unit is null the cast yields null and ?. passes it on, so the row is
                // formatted without a unit.
                return FormatXeroxSubClass(description, ((SnmpMIB.XcmGenOptionValueSyntax?)description.Unit)?.ToString());

              case SnmpMIB.XcmHrDevDetailUnitClass.classHrDevCalendarDayOfWeek:
                return FormatXeroxSubClass(description, ((SnmpMIB.XcmHrDevCalendarDayOfWeek?)description.Unit)?.ToString());

              case SnmpMIB.XcmHrDevDetailUnitClass.classHrDevPowerTimeUnit:
                return FormatXeroxSubClass(description, ((SnmpMIB.XcmHrDevPowerTimeUnit?)description.Unit)?.ToString());

              case SnmpMIB.XcmHrDevDetailUnitClass.classHrDevTrafficUnit:
                return FormatXeroxSubClass(description, ((SnmpMIB.XcmHrDevTrafficUnit?)description.Unit)?.ToString());
              default:
                return FormatXeroxSubClass(description, null);
            }
        }

        private static string FormatXeroxSubClass(XeroxHrDevDetail description, string unit)
        {
            // An undefined enum value still gives a number string from ToString, so a unit is
            // shown whenever Unit has a value.
            if (!String.IsNullOrEmpty(unit))
            {
                if (description.ValueInteger.HasValue)
                {
                    // ",7:N0" right-aligns the number in seven characters with group separators
                    // and no decimals; in the current culture 12345 prints as " 12,345".
                    return $"{description.Index}.{description.Type}.{unit} - {description.ValueString} - Value = {description.ValueInteger,7:N0}";
                }
                return $"{description.Index}.{description.Type}.{unit} - {description.ValueString}";
            }

            // Null fields print as empty text in this fallback line.
            return $"{description.Index}.{description.Type}.{description.UnitClass} - {description.ValueString} - {description.ValueInteger}";
        }

        public static string ExtractXeroxSerialFromDescription(string description)
        {
            if (String.IsNullOrEmpty(description))
                return null;

            int serialKeyWordOffset = ";SN".Length;
            // For example, "X;SNABC123 rev" gives "ABC123", taken from just after ";SN" up to the
            // space.
            int iSerial = description.IndexOf(";SN", StringComparison.OrdinalIgnoreCase);
            if (iSerial >= 0)
            {
                string serial = description.Substring(iSerial + serialKeyWordOffset);
                int firstSpace = serial.IndexOf(' ');
                if (firstSpace >= 0)
                    serial = serial.Substring(0, firstSpace);

                return serial;
            }
            return null;
        }

		public static string ExtractXeroxModelFromDescription(string description)
		{
			if (String.IsNullOrEmpty(description))
				return null;

		    int modelKeyWordOffset = ", PN ".Length;
			// ", PN " is tried first and " P/N" only when it is absent. The offset is changed
			// along with it, so Substring skips the length of the keyword that actually matched.
			int iModel = description.IndexOf(", PN ", StringComparison.OrdinalIgnoreCase);
			if (iModel == -1)
			{
			    modelKeyWordOffset = " P/N".Length;
                iModel = description.IndexOf(" P/N", StringComparison.OrdinalIgnoreCase);
			}

			if (iModel >= 0)
			{
				// For example, "Printer, PN 123A45 x" gives "123A45".
				string model = description.Substring(iModel + modelKeyWordOffset);
				int firstSpace = model.IndexOf(' ');
				if (firstSpace >= 0)
					model = model.Substring(0, firstSpace);

				return model;
			}
			return null;
		}
    }
}
