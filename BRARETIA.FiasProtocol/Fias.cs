/*
 * Builds the framed text records sent over the link and holds the record-type codes and the cache
 * and processor-value keys that InterfaceProcessorBase uses. Every record is STX, a two-letter
 * type, '|'-separated fields and a closing '|', then ETX; the timestamped builders write the date
 * as yyMMdd after DA and the time as HHmmss after TI. An instance also carries the link flags that
 * the processor updates and the fixed request sequence it sends when the other side starts the
 * link. Helpers decode the GRMS naming list and the room count from stored processor values.
 */
using Mongoose.Common.Data;
using System;
using System.Web.Script.Serialization;
using SxL.Common;

namespace BRARETIA.FiasProtocol
{
    public class Fias
    {
        public static readonly char StartFrameChar = Convert.ToChar(0x2);
        public static readonly char EndFrameChar = Convert.ToChar(0x3);
        //Request link
        public const string HeartBeat = "LA";
        public const string LinkStart = "LS";
        public const string LinkEnd = "LE";
        public const string DatabaseSwapStart = "DS";
        public const string DatabaseSwapEnd = "DE";
        /// <summary>
        /// GI, GO and GC records are turned into Booking cache entries by the processor; the other
        /// codes drive link handling.
        /// </summary>
        public const string GuestCheckIn = "GI";
        public const string GuestCheckOut = "GO";
        public const string GuestDataChange = "GC";

        /// <summary>
        /// Pre-framed LR records, sent unchanged as part of DataToRequest.
        /// </summary>
        private const string LrGiString = "\u0002LR|RIGI|FLRNG#GNGFGTGLGVGGGSDATIGAGDSF|\u0003";
        private const string LrGcString = "\u0002LR|RIGC|FLRNG#GNGFGTGLGVGGGSDATIGD|\u0003";
        private const string LrGoString = "\u0002LR|RIGO|FLRNG#GSDATISF|\u0003";
        /// <summary>
        /// CsvDirectory appends this path, which begins and ends with a backslash, to the common
        /// application data folder.
        /// </summary>
        private const string GrmsCsvFileParentDirectory = @"\Example Vendor\GRMS\";

        public const string CacheTenantName = "FIAS";
        public const string PmsRealm = "PMSRealm";
        public const string OccupancyEwsName = "RoomOCC";
        public const string DepartureDayEwsName = "RoomDD";
        public const string GuestNameEwsName = "RoomGN";
        public const string GuestLanguageEwsName = "RoomGL";
        public const string GuestVipStatusEwsName = "RoomGV";
        public const string GrmsNamingCsvInfoProcessorValueKey = "GrmsNamingCsvInfo";
        public const string RoomCountProcessorValueKey = "RoomCount";
        /// <summary>
        /// Cleared by the processor when a connect or send fails or the other side sends LE.
        /// </summary>
        public bool ConnectionAlive;
        /// <summary>
        /// True between a received DS record and the following DE record.
        /// </summary>
        public bool DatabaseSwapFlag;

        public bool IsInforExtension;
        public bool IsOptimaExtension;

        /// <summary>
        /// Built once per Fias instance, so the LD and LA entries carry the creation time rather
        /// than the send time. They are sent in this order on every LS.
        /// </summary>
        public string[] DataToRequest = {
            LdString(DateTime.UtcNow), LrGiString, LrGcString, LrGoString, LaString(DateTime.UtcNow)
        };

        /// <summary>
        /// Same frame as the other builders plus the V# and IF fields.
        /// </summary>
        public static string LdString(DateTime dateTime)
        {
            return StartFrameChar + "LD|DA"
                   + dateTime.ToString("yyMMdd") + "|TI" + dateTime.ToString("HHmmss") + "|V#1.01|IFEM|" + EndFrameChar;
        }

        public static string LaString(DateTime dateTime)
        {
            return StartFrameChar + "LA|DA"
                   + dateTime.ToString("yyMMdd") + "|TI" + dateTime.ToString("HHmmss") + "|" + EndFrameChar;
        }
	    
        /// <summary>
        /// The instance builders below share the static builders' frame layout and differ only in
        /// the record type.
        /// </summary>
        public string LsString(DateTime dateTime)
        {
            return StartFrameChar + "LS|DA"
                   + dateTime.ToString("yyMMdd") + "|TI" + dateTime.ToString("HHmmss") + "|" + EndFrameChar;
        }

        public string LeString(DateTime dateTime)
        {
            return StartFrameChar + "LE|DA"
                   + dateTime.ToString("yyMMdd") + "|TI" + dateTime.ToString("HHmmss") + "|" + EndFrameChar;
        }

        public string DrString(DateTime dateTime)
        {
            return StartFrameChar + "DR|DA"
                   + dateTime.ToString("yyMMdd") + "|TI" + dateTime.ToString("HHmmss") + "|" + EndFrameChar;
        }

        /// <summary>
        /// GetGrmsFileInfo adds a separator and the file name to this directory.
        /// </summary>
        public static string CsvDirectory => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + GrmsCsvFileParentDirectory;

        public static GrmsNamingFileInfoObjects GetGrmsNamingInfo(ProcessorValue pv)

       {
            var serializer = new JavaScriptSerializer();
           // An empty stored value gives null rather than an empty list.
           return string.IsNullOrEmpty(pv.Value) ? null : serializer.Deserialize<GrmsNamingFileInfoObjects>(pv.Value);
        }

        public int GetRoomCount(ProcessorValue pv)
        {
            // An empty value counts as 0; a non-numeric value makes int.Parse throw.
            return !string.IsNullOrEmpty(pv.Value) ? int.Parse(pv.Value) : 0;
        }
    }

    /// <summary>
    /// One row of the naming CSV, taken from its first three columns in order.
    /// </summary>
    public class GrmsNamingFileInfo
    {
        public string PmsRoom { get; set; }
        public string FloorNumber { get; set; }
        public string RoomNumber { get; set; }
        public GrmsNamingFileInfo()
        {
            
        }
    }

    public class GrmsNamingFileInfoObjects
    {
        public GrmsNamingFileInfoObjects()
        {
            // Starts with an empty list, so a new instance serializes as an empty array rather
            // than null.
            GrmsNamingInfos = new System.Collections.Generic.List<GrmsNamingFileInfo>();
        }

        public System.Collections.Generic.List<GrmsNamingFileInfo> GrmsNamingInfos { get; set; }


    }
}
