/*
 * Runs a TCP client for the framed record protocol built by Fias, relaying guest records into a
 * cache and keeping the link status in a stored processor value. GetServerEndPoint has to run
 * before CreateConnection, which opens the stream that SendRequestedData and ReadData use.
 * ReadData joins bytes across reads into ETX-terminated frames, ProcessResponse takes each frame's
 * two-letter type, and ProcessMessageByType answers link records, tracks the swap flags and turns
 * guest records into Booking cache entries. The status in _connect is changed along the way and
 * written out by SaveConnection after each batch.
 */
using Mongoose.Common;
using Mongoose.Common.Data;
using Mongoose.Process;
using SxL.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BRARETIA.FiasProtocol
{
    public abstract class InterfaceProcessorBase : Processor, ILongRunningProcess
    {
        /// <summary>
        /// CreateConnection replaces this client on every reconnect, so references to an earlier
        /// client or its stream go stale.
        /// </summary>
        public TcpClient Client = new TcpClient();
        public IPEndPoint ServerEndPoint;
        /// <summary>
        /// Its DataToRequest timestamps are fixed when this processor is constructed.
        /// </summary>
        public Fias Fias = new Fias();
        /// <summary>
        /// Null until CreateConnection succeeds; ReadData checks for that, while SendRequestedData
        /// falls into its catch.
        /// </summary>
        public NetworkStream NetStream;

        [Required]
        [Mongoose.Common.Attributes.TooltipAttribute("IP Address of PMS")]
        public string IpAddress { get; set; }

        /// <summary>
        /// Used in milliseconds for both the read and the write timeout of NetStream.
        /// </summary>
        [Required]
        [DefaultValue(2000)]
        [Mongoose.Common.Attributes.TooltipAttribute("Read and Write Data time out")]
        public int ReadWriteTimeOut { get; set; }

        /// <summary>
        /// Combined with IpAddress by GetServerEndPoint.
        /// </summary>
        public int PortNumber;

        [Required]
        [DefaultValue(1)]
        [Mongoose.Common.Attributes.TooltipAttribute("Heartrbeat interval in minutes")]
        public int HeartbeatMins { get; set; }

        [Required]
        [DefaultValue(30)]
        [Mongoose.Common.Attributes.TooltipAttribute("Cache message expiry douration in minutes")]
        public int CacheMessageExpiryDurationMinutes { get; set; }

        [Required]
        [DefaultValue(1)]
        [Mongoose.Common.Attributes.TooltipAttribute("Cache write sleep time in milliseconds")]
        public int CacheWriteSleepTime { get; set; }

        [Required]
        [DefaultValue(5)]
        [Mongoose.Common.Attributes.TooltipAttribute("PMS Connection Retry Interval seconds")]
        public int PmsConnectionRetryInterval { get; set; }

        /// <summary>
        /// Time of the last LA sent; because it starts at construction time, the first LA goes out
        /// one full interval later.
        /// </summary>
        private DateTime _linkAliveTime = DateTime.UtcNow;

        // Save any residual string that may not be completed
        private string _residualMessage = string.Empty;

        // Save new messages after message separation
        private List<string> _messageStack = new List<string>();

        private const string GrmsCsvFileName = "GRMSNaming.csv";
        /// <summary>
        /// Set by each new connection and cleared once SendDataSwap has sent DR, so that path sends
        /// DR once per connection.
        /// </summary>
        private bool _isDataSwapRequired = true;
        private const string RoomLookUpString = "Room";

        /// <summary>
        /// Updated by reads, LE records and failed connects, and persisted only by SaveConnection.
        /// </summary>
        private Connection _connect = new Connection();
        private const string ConnectionStatusProcessorValueKey = "ConnectionStatus";

        /// <summary>
        /// Stores the CSV rows as JSON under GrmsNamingCsvInfo, where Fias.GetGrmsNamingInfo reads
        /// them back.
        /// </summary>
        public void GetGrmsFileInfo()
        {
            var csvFileInfos = new GrmsNamingFileInfoObjects { GrmsNamingInfos = new List<GrmsNamingFileInfo>() };

            var grmsNamingCsvFile = new FileInfo(Fias.CsvDirectory + "\\" + GrmsCsvFileName);

            // A missing or unreadable file leaves the stored naming data untouched rather than
            // overwriting it with an empty or partial list.
            if (!grmsNamingCsvFile.Exists || !grmsNamingCsvFile.FullName.EndsWith(".csv")) return;
            if (!ReadAndProcessCsvFile(grmsNamingCsvFile, csvFileInfos)) return;
            SaveGrmsNamingInfo(csvFileInfos);
        }

        /// <summary>
        /// Only lines starting with "Room" are taken, so a header row is skipped. Example:
        /// "Room101,1,101" gives PmsRoom "Room101", FloorNumber "1" and RoomNumber "101"; columns
        /// after the third are ignored.
        /// </summary>
        private static bool ReadAndProcessCsvFile(FileInfo grmsNamingCsvFile, GrmsNamingFileInfoObjects csvFileInfos)
        {
            try
            {
                using (var sr = new StreamReader(grmsNamingCsvFile.FullName))
                {
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        if (line != null && line.StartsWith(RoomLookUpString))
                        {
                            // Each row needs at least three comma-separated columns; a shorter row
                            // throws and the whole file is rejected.
                            var splits = line.Split(',');
                            var fileInfo = new GrmsNamingFileInfo()
                            {
                                PmsRoom = splits[0],
                                FloorNumber = splits[1],
                                RoomNumber = splits[2]
                            };
                            csvFileInfos.GrmsNamingInfos.Add(fileInfo);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, "The file could not be read. Exception: " + e.Message);
                // Rows collected before the failure are discarded along with the list.
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null IpAddress is logged and leaves ServerEndPoint unchanged, so a later
        /// CreateConnection fails in its own catch and records the failure.
        /// </summary>
        public void GetServerEndPoint()
        {
            try
            {
                ServerEndPoint = new IPEndPoint(IPAddress.Parse(IpAddress), PortNumber);

            }
            catch (ArgumentNullException ans)
            {
                Logger.LogError(LogCategory.Processor, $"ArgumentNullException: {ans}");

            }
            catch (SocketException se)
            {
                Logger.LogError(LogCategory.Processor, $"SocketException: {se}");
            }
        }

        public bool CreateConnection()
        {
            // A connected client is kept as it is, so repeated calls neither reset the link nor
            // the DR flag.
            if (Client.Connected)
            {
                return true;
            }
            try
            {
                // A fresh client is needed because a closed TcpClient cannot reconnect. The old
                // one, with its stream, is closed first.
                Client.Close();
                Client = new TcpClient();
                Client.Connect(ServerEndPoint);
                Logger.LogDebug("Connected to server...");
                NetStream = Client.GetStream();
                NetStream.ReadTimeout = ReadWriteTimeOut;
                NetStream.WriteTimeout = ReadWriteTimeOut;
                // A new link needs DR again, which SendDataSwap then sends once.
                _isDataSwapRequired = true;
                return true;
            }
            catch (Exception ex)
            {
                // Marks the failure in _connect only in memory; it is persisted on the next
                // SaveConnection.
                _connect.ConnectionStatus = "1";
                _connect.LastConnectionDateTime = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
                Logger.LogError(LogCategory.Processor, $"Connection Exception: {ex}");
                Fias.ConnectionAlive = false;
                return false;
            }
        }

        /// <summary>
        /// Writes one framed record and closes the link itself after sending LE. Every failure,
        /// including a null NetStream before the first connect, is logged and clears
        /// Fias.ConnectionAlive instead of reaching the caller.
        /// </summary>
        public void SendRequestedData(string dataRequest)
        {
            try
            {
                var data = Encoding.ASCII.GetBytes(dataRequest);

                //Send the data through the socket.
                NetStream.Write(data, 0, data.Length);

                // Each send blocks for a second, so an LS reply of five to seven records takes
                // that many seconds.
                Thread.Sleep(1000);

                // Decoded back from the sent bytes, so the log shows the ASCII actually written,
                // with any non-ASCII character replaced.
                var responseData = Encoding.ASCII.GetString(data, 0, data.Length);
                Logger.LogDebug(LogCategory.Processor, $"Sent: {responseData}");
                // Only a record whose type after the leading STX is LE closes the stream and
                // client.
                if (!dataRequest.TrimStart(Fias.StartFrameChar).StartsWith(Fias.LinkEnd)) return;

                NetStream.Close();
                Client.Close();
                Logger.LogDebug(LogCategory.Processor, "Client connection closed by processor");
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, e.Message);
                Fias.ConnectionAlive = false;
            }
        }

        public void SendDataSwap()
        {
            try
            {
                // After the first DR on a connection this returns until CreateConnection sets the
                // flag again.
                if (!_isDataSwapRequired) return;
                SendRequestedData(Fias.DrString(DateTime.UtcNow));
                _isDataSwapRequired = false;
            }
            catch (Exception de)
            {
                Logger.LogError(LogCategory.Processor, "Data Swap message Failed. " + de.Message);
            }
        }

        public void SendHeartbeat()
        {
            // Send heart beat message once the heartbeat interval has passed
            try
            {
                // Example: with HeartbeatMins 1 and the last LA at time t, a call at t plus 30
                // seconds returns, and one at t plus 61 seconds sends LA and restarts the
                // interval.
                if (DateTime.UtcNow <= _linkAliveTime.AddMinutes(HeartbeatMins)) return;
                SendRequestedData(Fias.LaString(DateTime.UtcNow));
                _linkAliveTime = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                Logger.LogError(LogCategory.Processor, $"Link Alive message Failed. {ex}");
            }
        }

        public void ReadData()
        {
            try
            {
                // Returns at once when nothing has arrived, so a polling loop can call it without
                // blocking.
                if (NetStream == null || !NetStream.DataAvailable) return;
                // Any incoming data marks the link as "0" in _connect.
                _connect.ConnectionStatus = "0";
                _connect.LastConnectionDateTime = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
                // At most 256 bytes per call; longer input is completed over later calls through
                // _residualMessage.
                var bytes = new byte[256];
                var bytesRead = NetStream.Read(bytes, 0, bytes.Length);
                var message = Encoding.ASCII.GetString(bytes, 0, bytesRead);
                Logger.LogDebug(LogCategory.Processor, "Received: " + message);

                // If any residual string remains from the last run - Add it to the current one
                if (_residualMessage != "")
                {
                    message = _residualMessage + message;
                    _residualMessage = "";
                }

                // Check of final character is the end character - if not then store it for the next loop
                // Everything after the last ETX is an incomplete frame kept for the next read.
                var iend = message.LastIndexOf(Fias.EndFrameChar);
                // With no ETX at all, the whole text waits for more bytes.
                if (iend == -1)
                {
                    _residualMessage = message;
                    message = string.Empty;
                }
                else if (iend != (message.Length - 1))
                {
                    // The kept tail starts with the ETX at iend, so next time it yields an empty
                    // first part that ProcessResponse skips. Example: for STX "LA|" ETX STX
                    // "GI|RN1", the tail ETX STX "GI|RN1" is kept and STX "LA|" is processed now.
                    _residualMessage = message.Substring(iend, message.Length - iend);
                    message = message.Substring(0, iend);
                }

                // Separate messages and create a list
                _messageStack = message.Split(new[] { Fias.EndFrameChar.ToString() }, StringSplitOptions.None)
                    .ToList();
                // Each part still begins with STX, and text ending in ETX leaves an empty last
                // part, which this count includes.
                Logger.LogDebug(LogCategory.Processor, $"Message Stack contains {_messageStack.Count} messages");
                ProcessResponse();
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, e.Message);
            }
        }

        /// <summary>
        /// Dispatches every frame, then saves _connect once per batch and pauses half a second. A
        /// part shorter than three characters throws in Substring, which ends the batch in the
        /// catch below without saving.
        /// </summary>
        public void ProcessResponse()
        {
            try
            {
                foreach (var m in _messageStack)
                {
                    var message = m;
                    if (m == "") continue;

                    //remove any space formatting if it exists
                    if (message.Contains("\r\n"))
                    {
                        message = message.Replace("\r\n", " ");
                        message = message.Trim();
                    }

                    // Index 0 is STX, so characters 1 and 2 are the record type, for example "GI".
                    var messageType = message.Substring(1, 2);
                    // The unmodified part is passed on, so Booking parses the text as received,
                    // line breaks included.
                    ProcessMessageByType(messageType, m);
                }
                SaveConnection(_connect);
                _messageStack.Clear();
                Thread.Sleep(500);
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, e.Message);
            }
        }

        private void ProcessMessageByType(string messageType, string message)
        {
            switch (messageType)
            {
                // Answers LS with the full request sequence, then DR if SendDataSwap still owes
                // one, then another DR when no room count is stored.
                case Fias.LinkStart:
                    foreach (var requestData in Fias.DataToRequest)
                    {
                        SendRequestedData(requestData);
                    }

                    SendDataSwap();

                    var processorValue = this.FindOrCreateProcessorValue(Fias.RoomCountProcessorValueKey);
                    // This DR ignores _isDataSwapRequired, so an empty or zero RoomCount can mean
                    // two DR records for one LS.
                    if (Fias.GetRoomCount(processorValue) == 0)
                    {
                        SendRequestedData(Fias.DrString(DateTime.UtcNow));
                    }
                    break;

                // LA needs no reply; reading it already refreshed _connect.
                case Fias.HeartBeat:
                    break;

                case Fias.DatabaseSwapStart:
                    Fias.DatabaseSwapFlag = true;
                    break;

                case Fias.DatabaseSwapEnd:
                    Fias.DatabaseSwapFlag = false;
                    break;

                case Fias.GuestCheckOut:
                    AddBookingInCache(message, Fias.GuestCheckOut);
                    break;

                case Fias.GuestDataChange:
                    AddBookingInCache(message, Fias.GuestDataChange);
                    break;

                case Fias.GuestCheckIn:
                    AddBookingInCache(message, Fias.GuestCheckIn);
                    break;

                case Fias.LinkEnd:
                    // The socket stays open here; only an LE sent by this processor closes it, in
                    // SendRequestedData.
                    _connect.ConnectionStatus = "1";
                    Fias.ConnectionAlive = false;
                    Logger.LogDebug(LogCategory.Processor, "Client connection closed by PMS");
                    break;

                default:
                    Logger.LogDebug(LogCategory.Processor, "Unknown Message: " + messageType);
                    break;
            }
        }

        /// <summary>
        /// Stores one Booking per message under a key made from the current UTC tick count, so
        /// repeated messages for the same room become separate entries. A record that Booking
        /// cannot parse is logged and dropped.
        /// </summary>
        public void AddBookingInCache(string message, string bookingType)
        {

            try
            {
                var booking = new Booking(message, bookingType);

                // Add or update records in the cache
                Cache.AddOrUpdateItem(booking, DateTime.UtcNow.Ticks.ToString(),
                        Fias.CacheTenantName, CacheMessageExpiryDurationMinutes);

                // A burst of guest records is slowed by this many milliseconds per record.
                Thread.Sleep(CacheWriteSleepTime);
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, "Message has not been added to Cache. Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Counts the keys under Fias.CacheTenantName, where AddBookingInCache writes one per guest
        /// record.
        /// </summary>
        public int BookingsInCache()
        {
            return Cache.Keys(Fias.CacheTenantName).Count();
        }

        /// <summary>
        /// Loads the saved status or starts a new one, then overwrites it in memory with "1" and
        /// the current time; nothing is saved until SaveConnection runs.
        /// </summary>
        public void GetConnectionInfo()
        {
            try
            {
                _connect = GetConnection() ?? new Connection();
                _connect.ConnectionStatus = "1";
                _connect.LastConnectionDateTime = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Logger.LogError(LogCategory.Processor, "Could not get connection details. Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when nothing has been stored under ConnectionStatus yet.
        /// </summary>
        protected Connection GetConnection()
        {
            var pv = this.FindOrCreateProcessorValue(ConnectionStatusProcessorValueKey);
            var serializer = new JavaScriptSerializer();
            return string.IsNullOrEmpty(pv.Value) ? null : serializer.Deserialize<Connection>(pv.Value);
        }

        /// <summary>
        /// Writes the status as JSON under the same key that GetConnection reads.
        /// </summary>
        protected void SaveConnection(Connection item)
        {
            var json = item.ToJSON();
            var pv = this.FindOrCreateProcessorValue(ConnectionStatusProcessorValueKey);
            pv.Value = json;
            ProcessorValueSource.Save();
        }

        /// <summary>
        /// Saves at once, unlike the other status changes, which wait for ProcessResponse to save.
        /// </summary>
        public void UpdateLastConnectionInfo()
        {
            _connect.ConnectionStatus = "1";
            _connect.LastConnectionDateTime = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
            SaveConnection(_connect);
        }

        /// <summary>
        /// Stored under the key that Fias.GetGrmsNamingInfo deserializes.
        /// </summary>
        protected void SaveGrmsNamingInfo(GrmsNamingFileInfoObjects item)
        {
            var csvJson = item.ToJSON();
            var pv = this.FindOrCreateProcessorValue(Fias.GrmsNamingCsvInfoProcessorValueKey);
            pv.Value = csvJson;
            ProcessorValueSource.Save();
        }
    }
}
