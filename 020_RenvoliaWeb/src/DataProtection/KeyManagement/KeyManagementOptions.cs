namespace Renvolia.Web.DataProtection.KeyManagement
{
	using System;

	/// <summary>Lifetime of the keys and of the key ring</summary>
	public class KeyManagementOptions
	{
		public KeyManagementOptions()
		{ }

		public KeyManagementOptions(KeyManagementOptions other)
		{
			if (other == null) return;
			this.NewKeyLifetime = other.NewKeyLifetime;
			this.KeyRingRefreshPeriod = other.KeyRingRefreshPeriod;
		}

		/// <summary>Time during which a new key is the default key</summary>
		public TimeSpan NewKeyLifetime { get; set; } = TimeSpan.FromDays(90);

		/// <summary>Time after which the key ring is read again from the key manager</summary>
		public TimeSpan KeyRingRefreshPeriod { get; set; } = TimeSpan.FromHours(24);
	}

}
