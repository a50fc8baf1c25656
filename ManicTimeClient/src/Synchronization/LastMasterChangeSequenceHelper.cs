/*
 * Reads and writes the last master change sequence as a string timeline property named
 * lastMasterChangeSequence. The Timeline methods require a replica, recognized by a non-null
 * PrivateChangeLog, and throw InvalidOperationException otherwise. A null sequence deletes the
 * property, and a number is stored as its ToString text.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Synchronization
{
	public static class LastMasterChangeSequenceHelper
	{
		const string LastMasterChangeSequencePropertyName = "lastMasterChangeSequence";

		public static int? GetLastMasterChangeSequence(this Timeline timeline)
		{
			if (timeline.PrivateChangeLog == null)
				throw new System.InvalidOperationException("Timeline must be replica.");

			var property = timeline.Properties.GetValueOrDefault(LastMasterChangeSequencePropertyName);
			var value = property?.Value;
			// A missing property or a null value yields null; for example "42" parses to 42. Text
			// that is not numeric makes int.Parse throw.
			return value == null ? default(int?) : int.Parse(value);
		}

		public static Timeline UpdateLastMasterChangeSequence(this Timeline timeline, int? sequence)
		{
			if (timeline.PrivateChangeLog == null)
				throw new System.InvalidOperationException("Timeline must be replica.");

			// Returns whatever timeline DeleteProperty or SetProperty returns, so callers should
			// use the result.
			return sequence == null
				? timeline.DeleteProperty(LastMasterChangeSequencePropertyName)
				: timeline.SetProperty(LastMasterChangeSequencePropertyName, sequence.ToString());
		}

		/// <summary>
		/// Unlike the Timeline overload, this applies no replica check; it only queues a delete or
		/// set on the batch.
		/// </summary>
		public static TimelinePropertyUpdates UpdateLastMasterChangeSequence(this TimelinePropertyUpdates propertyUpdates, int? sequence)
		{
			return sequence == null
				? propertyUpdates.Delete(LastMasterChangeSequencePropertyName)
				: propertyUpdates.Set(LastMasterChangeSequencePropertyName, sequence.ToString());
		}

		/// <summary>
		/// Builds the property directly from a non-null sequence, for example 7 becomes the value
		/// "7".
		/// </summary>
		public static TimelineProperty CreateProperty(int sequence)
		{
			return TimelineProperty.Create(LastMasterChangeSequencePropertyName, sequence.ToString());
		}
	}
}
