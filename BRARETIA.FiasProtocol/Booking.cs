/*
 * Parses one pipe-delimited guest record into named string fields. The constructor looks up each
 * field's identifier in the raw text with GetDetails and keeps what follows it up to the next '|'.
 * A field that is absent stays null, and SharedFlag becomes true only for the exact value "Y". The
 * parameterless constructor leaves every string null and SharedFlag false.
 */
using System;

namespace BRARETIA.FiasProtocol
{
	public class Booking
	{
		/// <summary>
		/// Each identifier is exactly three characters, a '|' and a two-letter code; GetDetails
		/// depends on that length when it skips past a match.
		/// </summary>
		public const string RoomNumberRecordId = "|RN";
		public const string GuestDepartureDateTimeRecordId = "|GD";
		public const string GuestFirstNameRecordId = "|GF";
		public const string GuestLastNameRecordId = "|GN";
		public const string GuestLanguageRecordId = "|GL";
		public const string GuestTitleRecordId = "|GT";
		public const string ReservationNumberRecordId = "|G#";
		public const string LastUpdateDateRecordId = "|DA";
		public const string LastUpdateTimeRecordId = "|TI";
		public const string SharedFlagRecordId = "|GS";
		public const string GuestVipStatusRecordId = "|GV";

		public Booking()
		{
		}

		public Booking(string rawBookingData, string bookingType)
		{
			BookingType = bookingType;
			GuestFirstName = GetDetails(rawBookingData, GuestFirstNameRecordId);
			GuestLastName = GetDetails(rawBookingData, GuestLastNameRecordId);
			GuestTitle = GetDetails(rawBookingData, GuestTitleRecordId);
			GuestLanguage = GetDetails(rawBookingData, GuestLanguageRecordId);
			GuestDepartureDateTime = GetDetails(rawBookingData, GuestDepartureDateTimeRecordId);
			RoomNumber = GetDetails(rawBookingData, RoomNumberRecordId);
			ReservationNumber = GetDetails(rawBookingData, ReservationNumberRecordId);
			LastUpdateDate = GetDetails(rawBookingData, LastUpdateDateRecordId);
			LastUpdateTime = GetDetails(rawBookingData, LastUpdateTimeRecordId);
			// A missing field gives null, which is not equal to "Y", so SharedFlag ends up false.
			SharedFlag = GetDetails(rawBookingData, SharedFlagRecordId) == "Y";
			GuestVipStatus = GetDetails(rawBookingData, GuestVipStatusRecordId);
		}

		/// <summary>
		/// Example: in "|RN101|GNSmith|", "|RN" is found at 0, the value starts at 3, the next '|'
		/// is at 6, and Substring(3, 3) returns "101".
		/// </summary>
		private static string GetDetails(string strMsg, string stringIdent)
		{
			var ipos = strMsg.IndexOf(stringIdent, StringComparison.Ordinal);
			if (ipos == -1) return null;
			ipos += 3;
			var ipos2 = strMsg.IndexOf("|", ipos, StringComparison.Ordinal);
			// Each field must be closed by a later '|'; otherwise the length here is negative and
			// Substring throws to the caller.
			return strMsg.Substring(ipos, ipos2 - ipos);
		}

		public string BookingType { get; set; }
		public string GuestFirstName { get; set; }
		public string GuestLastName { get; set; }
		public string GuestTitle { get; set; }
		public string GuestLanguage { get; set; }
		public string GuestDepartureDateTime { get; set; }
		public string RoomNumber { get; set; }
		public string ReservationNumber { get; set; }
		public string LastUpdateDate { get; set; }
		public string LastUpdateTime { get; set; }
		public bool SharedFlag { get; set; }
		public string GuestVipStatus { get; set; }
	}
}
