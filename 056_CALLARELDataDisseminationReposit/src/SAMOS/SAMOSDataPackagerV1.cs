using NLog;
using RENVARIA.Common.Extensions;
using CALLAREL.LORRAZO.DAL;
using CALLAREL.CFEModel.Models;
using CALLAREL.Parsing;
using CALLAREL.VesselProfileRepositories;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CALLAREL.DataDisseminationRepositories.SAMOS
{
	public partial class SAMOSDataPackagerV1 : ISAMOSDataPackager
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		private readonly string SAMOS_Version = "001";
		private readonly IVesselProfileRepository _vesselRepo;
		private readonly IObservationParser _parser;
		/// <summary>
		/// Static, so the designator numbering is shared by every packager instance for the life of
		/// the process.
		/// </summary>
		private static readonly ConcurrentDictionary<string, List<Guid>> _samosIDtoDesignators = new ConcurrentDictionary<string, List<Guid>>();

		public static string DATE_DESIGNATOR = "YMD";
		public static string TIME_DESIGNATOR = "HMS";

		public SAMOSDataPackagerV1(
			IVesselProfileRepository vesselRepo,
			IObservationParser parser
			)
		{
			_vesselRepo = vesselRepo;
			_parser = parser;
		}

		/// <summary>
		/// Pull messages back by truncating them to start of minute.
		/// </summary>
		/// <param name="allMessages"></param>
		/// <param name="timestamp"></param>
		/// <param name="removeResultFromAllMessages"></param>
		/// <returns></returns>
		private IEnumerable<message> PullMessagesAroundATime(ref List<message> allMessages, DateTime timestamp, bool removeResultFromAllMessages = true) {

			// Messages to return with the matching timestamp.
			List<message> messages = allMessages.Where(m => m.timestamp.TruncateToMinuteStart() == timestamp).ToList();
			// "Updating" allMessages by reference
			if (removeResultFromAllMessages) allMessages.RemoveRange(0, messages.Count());
			// Keeps one message per definition, ordered by definition id.
			return messages.Distinct(m => m.message_definition_id).OrderBy(m => m.message_definition_id);
		}

		/// <summary>
		/// This function created a unique SAMOS designator for each organization-devicetype-datatype differentiation.
		/// The designator is a string representation that concatenates the SAMOS designator and a number.
		/// This number gets its identity from a ConcurrentDictionary that maps SAMOS designators to their corresponding list of DataFieldIDs.
		/// </summary>
		/// <param name="samosDF"></param>
		/// <returns></returns>
		public static string GetSamosDesignator(DerivedDataFieldDefModel samosDF)
		{
			int index = 0;
			// Falls back to the category's designator when the field has none of its own.
			samosDF.SamosDesignator ??= (samosDF.Category.SelectedRefModel as DataFieldCatModel)?.SamosDesignator;
			if (_samosIDtoDesignators.ContainsKey(samosDF.SamosDesignator))
			{
				// If the entry already exists within the list of designators, get it and get the index.
				_samosIDtoDesignators.TryGetValue(samosDF.SamosDesignator, out var dfIds);
				if (!dfIds.Contains(samosDF.ID))
				{
					// If it doesn't contain it, add it before getting the index.
					dfIds.Add(samosDF.ID);
				}
				// The suffix is the field's position in the list, so it stays stable for each ID.
				// Example: a second ID under "T" gets "T1".
				index = dfIds.IndexOf(samosDF.ID);
			}
			else
			{
				// If it doesn't contain the key, make a new list and add it to the dictionary.
				_samosIDtoDesignators.TryAdd(samosDF.SamosDesignator, new List<Guid>() { samosDF.ID });
			}
			// A first-seen designator keeps index 0, which gives a result such as "T0".
			return String.Format("{0}{1}", samosDF.SamosDesignator, index);
		}
	}
}
