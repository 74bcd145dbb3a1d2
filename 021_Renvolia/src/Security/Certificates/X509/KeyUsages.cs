namespace Renvolia.Security.Certificates.X509
{
	using System;

	/// <summary>Usages of the key of a certificate, in the bit order of the KeyUsage BIT STRING (see <see cref="KeyUsageExtension"/>)</summary>
	[Flags]
	public enum KeyUsages
	{
		DigitalSignature = 1,
		NonRepudiation = 2,
		KeyEncipherment = 4,
		DataEncipherment = 8,
	}
}
