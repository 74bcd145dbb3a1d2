using System;
using System.Globalization;
using Renvolia.Diagnostics.Contracts;
using Renvolia.Serialization;

namespace Renvolia.Authentication.LDAP
{
	/// <summary>Short version of the PUK algorithm, which is easier to hack by a malicious user on the local machine</summary>
	/// <remarks>PUKs have 6 digits instead of 10</remarks>
	public sealed class ShortPukCodeAlgorithm : IPukCodeAlgorithm
	{

		private const int LEGACY_SEED = 9219;

		private readonly int m_seed;

		/// <summary>Creates a short PUK algorithm</summary>
		/// <param name="seed">Seed used to randomize the codes. If 0, the legacy seed (=9219) is used instead for compatibility reasons.</param>
		public ShortPukCodeAlgorithm(int seed = 0)
		{
			m_seed = seed;
		}

		public int Seed => m_seed;

		public bool Cryptographic => false;

		public string ToPukCode(string userSid, string account)
		{
			Contract.NotNull(userSid);

			// SID = S-1-5-21-539342173-2244587031-436994766-1125
			// We want to convert the last number "-1125" into the PUK

			int p = userSid.LastIndexOf('-');
			if (p < 0) return null;

			int rid = StringConverters.ToInt32(userSid.Substring(p + 1), -1);
			string domain = userSid.Substring(0, p);
			if (rid < 0) return null;

			return ConvertRidToPuk(rid, domain, account, m_seed);
		}

		public string ToUserSid(string pukCode, string domainSid, out int controlValue)
		{
			controlValue = 0;

			if (string.IsNullOrEmpty(pukCode)) return null;
			if (string.IsNullOrEmpty(domainSid)) return null;

			var rid = ConvertPukToRid(pukCode, domainSid, m_seed, out controlValue);
			if (rid == null)
				return null;

			return domainSid + "-" + rid.Value.ToString(CultureInfo.InvariantCulture);
		}

		public bool VerifyControlValue(int controlValue, string account)
		{
			// verify the control bit
			var cv = ComputeControlValue(account);

			return controlValue == cv;
		}

		public static string ConvertRidToPuk(int rid, string domainSid, string account, int seed)
		{
			if (rid < 0) return null;

			// Seed 0 is replaced by 9219 in both directions, so codes made with either value
			// decode the same way.
			if (seed == 0) seed = LEGACY_SEED; //default value if zero

			// xor with seed + swap les deux (petit)
			long v = (long) (rid) ^ seed;
			// Swaps the two low bytes and keeps the rest; applying it twice restores the value,
			// which ConvertPukToRid relies on.
			v = ((v & 0xFFFF0000L)) + ((v & 0xFF00L) >> 8) + ((v & 0xFFL) << 8);

			int c = ComputeControlValue(account);
			// The last decimal digit is the control value, 0 to 8.
			long x = v * 10 + c;

			// e.g. RID 1125 with the legacy seed: 1125 ^ 9219 = 0x2066, swapped 0x6620 = 26144, so
			// the code is "26144" followed by the control digit. D6 pads to at least 6 digits, and
			// larger values give longer codes.
			return x.ToString("D6");
		}

		public static int? ConvertPukToRid(string puk, string domainSid, int seed, out int controlValue)
		{
			controlValue = 0;

			// long.TryParse accepts the leading zeros that D6 padding can produce.
			if (puk.Length < 2) return null;

			if (!long.TryParse(puk, out long v))
				return null;

			if (v < 0) return null;

			// separon le bit de controle
			controlValue = (int) (v % 10);
			v = (v / 10);

			//swap les deux (petit) + reverse xor
			v = ((v & 0xFFFF0000L)) + ((v & 0xFF00L) >> 8) + ((v & 0xFFL) << 8);

			if (seed == 0) seed = LEGACY_SEED; //default value if zero !
			v = v ^ seed;

			return (int) v;
		}

		/// <summary>
		/// The account must not be null. Names are lowercased, so the digit ignores case, and an
		/// empty name gives 0.
		/// </summary>
		public static int ComputeControlValue(string accountName)
		{
			if (accountName.Length == 0) return 0;

			unchecked
			{
				uint hash = 5894;
				string lowerAccountName = accountName.ToLowerInvariant();
				foreach (char c in lowerAccountName)
				{
					hash = hash * (c - 32u) + 3u;
				}

				return (int) (hash % 9);
			}
		}
	}
}
