using System;
using System.Collections.Generic;
using System.Text;

namespace Renvolia.WES.HP
{
	/// <summary>
	/// Decodes the text typed by a card reader that acts as a USB keyboard: each report is the base64 of an
	/// 8-byte HID keyboard boot report (modifier keys, reserved byte, up to six key usage ids), and each key
	/// usage id of the USB HID usage tables (keyboard page) gives its character, letters in upper case while
	/// a Shift key is held. Release reports (no key) and keys that type no character are skipped.
	/// </summary>
	public class HidKeyboardConverter
	{
		/// <summary>A key of the keyboard page</summary>
		public sealed class HidKey
		{
			public HidKey(byte usageId)
			{
				this.UsageId = usageId;
				this.UsageIdBase64String = Convert.ToBase64String(new byte[] { 0, 0, usageId, 0, 0, 0, 0, 0 });
			}

			/// <summary>Usage id of the key</summary>
			public byte UsageId { get; }

			/// <summary>The report of this key pressed alone, in base64</summary>
			public string UsageIdBase64String { get; }
		}

		/// <summary>Keys that the decoders look for</summary>
		public static class KeyboardKeys
		{
			public static readonly HidKey KeyEnter = new HidKey(0x28);
		}

		private const byte LeftShift = 0x02;
		private const byte RightShift = 0x20;

		/// <summary>Text typed by the reports, in their order</summary>
		public static string Decode(List<string> base64Reports)
		{
			var text = new StringBuilder();
			foreach (var base64Report in base64Reports)
			{
				var report = Convert.FromBase64String(base64Report);
				bool shift = report.Length > 0 && (report[0] & (LeftShift | RightShift)) != 0;
				for (int i = 2; i < report.Length; i++)
				{
					char? c = ToChar(report[i], shift);
					if (c != null) text.Append(c.Value);
				}
			}
			return text.ToString();
		}

		private static char? ToChar(byte usageId, bool shift)
		{
			if (usageId >= 0x04 && usageId <= 0x1D) return (char) ((shift ? 'A' : 'a') + usageId - 0x04); // a..z
			if (usageId >= 0x1E && usageId <= 0x26) return (char) ('1' + usageId - 0x1E); // 1..9
			if (usageId == 0x27 || usageId == 0x62) return '0';
			if (usageId >= 0x59 && usageId <= 0x61) return (char) ('1' + usageId - 0x59); // keypad 1..9
			if (usageId == 0x2C) return ' ';
			if (usageId == 0x2D || usageId == 0x56) return '-';
			return null;
		}
	}
}
