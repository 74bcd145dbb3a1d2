/*
 * Base entity that keeps a link to the TrackedEntity following it; without a tracker it reports
 * UnknownState.
 */
using System;
using System.Xml.Serialization;

namespace Renvolia.Data.Entities
{

	/// <summary>IEntityInfo qui peut être traquée</summary>
	public abstract class TrackableEntityInfo : EntityInfo, ITrackableEntityInfo
	{

		private TrackedEntity m_tracker;

		[XmlIgnore]
		public TrackedEntity ChangeTracker 
		{
			get { return m_tracker; }
			set { m_tracker = value; }
		}

		[XmlIgnore]
		public bool IsTracked
		{
			get { return m_tracker != null; }
		}

		public TrackedState GetState()
		{
			if (m_tracker == null) return TrackedState.UnknownState;
			return m_tracker.State;
		}

		/// <summary>
		/// TrackedEntity calls this in its constructor, so tracked subclasses must override it.
		/// </summary>
		public virtual string GetTrackingId()
		{
			throw new NotSupportedException();
		}

	}

}
