/*
 * Turns guest bookings waiting in a cache into room folders and values on an EWS server. The
 * DataAdapter property connects lazily to an existing server with this processor's name, or
 * creates a new one, and every other member goes through it, so the first member that touches it
 * may start a connection or a server creation. BookingMessageProcessed drives the flow: it passes
 * each cached booking to SetEwsValues, which first finds or creates the room and only updates the
 * individual values when the room already existed. The ObjectsCreatedWithBookingValues field
 * carries that decision from FindOrCreateRoomInEws back to SetEwsValues. A string extension cuts
 * the departure date into two-character parts.
 */
using Mongoose.Common.Data;
using Mongoose.Ews.Server.Data;

using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

using Ews.Common;

using Mongoose.Common;
using Mongoose.Common.Attributes;
using Mongoose.Common.Settings;
using Mongoose.Process;

using SxL.Common;

using Mongoose.Ews.Server.Data.Shared;
using System.Collections.Generic;

namespace BRARETIA.FiasProtocol
{
    /// <summary>
    /// Settings come from the configured properties below, and work is done against the shared
    /// adapter held in _dataAdapter. Derived processors call EnsureServerParameters,
    /// BookingMessageProcessed or SetEwsValues.
    /// </summary>
    public abstract class ServerManagerProcessorBase : Processor
    {
        /// <summary>
        /// Cached adapter. It is filled on the first read of DataAdapter or by its setter, and
        /// disposed in Dispose.
        /// </summary>
        private EwsServerDataAdapter _dataAdapter;
        /// <summary>
        /// Makes sure Dispose releases the adapter at most once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// FindOrCreateRoomInEws sets this for each booking. It is true only when the room was just
        /// created with the booking's values, which makes SetEwsValues skip the per-value updates.
        /// Because it is instance state, it reflects only the latest booking handled.
        /// </summary>
        public bool ObjectsCreatedWithBookingValues;
        /// <summary>
        /// Label passed as the VIP status description both to room creation and to value item
        /// creation; it has no default here.
        /// </summary>
        public string GuestVipStatus;

        /// <summary>
        /// Chosen once in the constructor, as the Infor or base implementation. CreateRoom may
        /// replace it locally with an Optima implementation.
        /// </summary>
        private readonly SQL.ISqlDataAccess _sqlDataAccess;

        [Required]
        [DefaultValue("admin")]
        [TooltipAttribute("User name used for Server Address")]
        public string UserName { get; set; }

        [Required]
        [DefaultValue("Admin!23")]
        [EncryptedString]
        [TooltipAttribute("Passwsord used for Server Address")]
        public string Password { get; set; }

        [Required]
        [DefaultValue("http://localhost:8093/EcoStruxure/DataExchange")]
        [TooltipAttribute("Server Address")]
        public string ServerAddress { get; set; }

        [Required]
        [DefaultValue("New Server")]
        [TooltipAttribute("Server Name")]
        public string ServerName { get; set; }

        /// <summary>
        /// Read by UpdateDepartureDateValue, which splits it on ':' and uses only the first two
        /// parts as hour and minute; "12:00:00" gives 12 and 0, and the seconds are ignored.
        /// </summary>
        [Required]
        [DefaultValue("12:00:00")]
        [TooltipAttribute("Check out time")]
        public string CheckoutTime { get; set; }

        /// <summary>
        /// Prefix joined to the booking's room number to form the room folder name, so "Room" and
        /// "101" give "Room101". It is also used to count rooms on connect and is stripped again in
        /// CreateRoom.
        /// </summary>
        [Required]
        [DefaultValue("Room")]
        [TooltipAttribute("EcoXpert friendly name for Room")]
        public string RoomText { get; set; }

        /// <summary>
        /// Used as the description of the occupancy value item and passed to SQL room creation.
        /// </summary>
        [Required]
        [DefaultValue("Occupancy Status")]
        [TooltipAttribute("EcoXpert friendly name for Occupancy")]
        public string Occupied { get; set; }

        [Required]
        [DefaultValue("Departure Date")]
        [TooltipAttribute("EcoXpert friendly name for Guest's Departure Date")]
        public string DepartureDate { get; set; }

        [Required]
        [DefaultValue("Guest Name")]
        [TooltipAttribute("EcoXpert friendly name for Guest's name")]
        public string GuestName { get; set; }

        [Required]
        [DefaultValue("Guest Language")]
        [TooltipAttribute("EcoXpert friendly name for Guest's language")]
        public string GuestLanguage { get; set; }

        [Required]
        [DefaultValue("Folder for Room ")]
        [TooltipAttribute("EcoXpert friendly name for Room container folder")]
        public string FolderText { get; set; }

        /// <summary>
        /// Reading DataAdapter here can itself connect or create a server, so this is not a
        /// side-effect-free check. It is true whenever either attempt produced an adapter.
        /// </summary>
        public bool IsConnected
        {
            get { return DataAdapter != null; }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the constructor can already read
        /// Fias.IsInforExtension.
        /// </summary>
        public Fias Fias = new Fias();

        /// <summary>
        /// Constructor.
        /// </summary>
        protected ServerManagerProcessorBase()
        {
            // GetSqlConnectionString opens a database context, so building a processor needs a
            // reachable configuration database.
            _sqlDataAccess = new SQL.SqlDataAccessFactory().SqlDataAcess(
                Fias.IsInforExtension ? SQL.Factories.Infor : SQL.Factories.Base,
                GetSqlConnectionString());
        }

        /// <summary>
        /// Attempts to connect to an existing <see cref="EwsServerDataAdapter"/> with the same ServerName property as this ProcessorBase. If we fail to
        /// connect to an existing instance of the EwsServer we will create a new one.
        /// </summary>
        [ConfigurationIgnore]
        public EwsServerDataAdapter DataAdapter
        {
            get
            {
                // Once an adapter is cached, later reads return it without trying to connect
                // again.
                if (_dataAdapter != null)
                {
                    return _dataAdapter;
                }

                try
                {
                    // Looks up the server by name. On success, the rooms counted are container
                    // items of this server whose description starts with RoomText, and that count
                    // is stored as a processor value.
                    _dataAdapter = EwsServerDataAdapter.ConnectExisting(ServerName, UserName, Password);
                    var rooms = _dataAdapter.ContainerItems.Where(x => x.Description.StartsWith(RoomText) && x.EwsServer.Name == ServerName);
                    SaveRoomCount(rooms.Count());
                }
                catch (ApplicationException ex)
                {
                    // Only ApplicationException is caught; other exception types reach the caller.
                    // If SaveRoomCount throws after the connection succeeded, _dataAdapter is
                    // already set and no new server is created.
                    Logger.LogError(LogCategory.Processor, ex);
                }

                // Falls back to creating a new server when the connection failed, and caches the
                // result.
                return _dataAdapter ?? (_dataAdapter = CreateEwsServer());
            }
            // Assigning null makes the next read connect again.
            set { _dataAdapter = value; }
        }

        /// <summary>
        /// Creates a prompt to alert the user that we failed to connect to a valid <see cref="EwsServerDataAdapter"/>.
        /// </summary>
        public Prompt CreateCannotConnectPrompt()
        {
            // Severity MayNotContinue marks the failed connection as blocking.
            return new Prompt { Message = "Failed to connect to a valid EwsServerDataAdapter.", Severity = PromptSeverity.MayNotContinue };
        }

        /// <summary>
        /// Disposes of this processor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The base class is disposed on every call; the adapter only on the first.
            base.Dispose(disposing);

            if (_disposed)
            {
                return;
            }

            // Nothing is disposed when no adapter was ever connected.
            _dataAdapter?.Dispose();

            _disposed = true;
        }

        /// <summary>
        /// Creates a new <see cref="EwsServerDataAdapter"/>.
        /// </summary>
        /// <returns>The <see cref="EwsServerDataAdapter"/> that was created.</returns>
        public EwsServerDataAdapter CreateEwsServer()
        {
            // Uses the realm from Fias and names the assembly and service host type the new server
            // runs with.
            return EwsServerDataAdapter.ConnectNew(ServerName, ServerAddress, Fias.PmsRealm, UserName, Password, true, true, "Mongoose.Ews.Server.dll", "Mongoose.Ews.Server.MongooseEwsServiceHost");
        }

        public void EnsureServerParameters()
        {
            CheckCancellationToken();

            // Each call reads DataAdapter, so the first one may connect to or create the server
            // before any setting is applied.
            DataAdapter.ModifyServerIsAutoStart(true);
            DataAdapter.ModifyServerAllowCookies(true);
            // Sets the server page size to 1000.
            DataAdapter.ModifyServerPageSize(1000);

            DataAdapter.ModifyServerRootContainerItemAlternateId("RootContainer");
            DataAdapter.ModifyServerRootContainerItemDescription("All folders derive from here");

            EnsureSupportedMethods();
        }

        private void EnsureSupportedMethods()
        {
            CheckCancellationToken();

            // Enables only the read, browse, subscription, notification, renew and information
            // methods, and disables alarm, history, enum, force and SetValues, so clients can read
            // room values but not write them through the service.
            DataAdapter.ModifyServerSupportedMethods(new EwsServerMethods
            {
                AcknowledgeAlarmEvents = false,
                ForceValues = false,
                GetAlarmEventTypes = false,
                GetAlarmEvents = false,
                GetAlarmHistory = false,
                GetEnums = false,
                GetHierarchicalInformation = false,
                GetUpdatedAlarmEvents = false,
                UnforceValues = false,
                GetContainerItems = true,
                GetHistory = false,
                GetItems = true,
                GetNotification = true,
                GetValues = true,
                GetWebServiceInformation = true,
                Renew = true,
                SetValues = false,
                Subscribe = true,
                Unsubscribe = true,
            });
        }

        /// <summary>
        /// Stores the count as text under Fias.RoomCountProcessorValueKey, creating the processor
        /// value if it is missing, and then saves the value source.
        /// </summary>
        protected void SaveRoomCount(int rooms)
        {
            var roomCount = this.FindOrCreateProcessorValue(Fias.RoomCountProcessorValueKey);
            roomCount.Value = rooms.ToString();
            ProcessorValueSource.Save();
        }

        /// <summary>
        /// Processes every booking held in the FIAS cache by calling SetEwsValues, then removes it from the cache.
        /// </summary>
        public void BookingMessageProcessed()
        {
            // A single try surrounds the whole loop. An exception from any booking stops the
            // remaining keys, and those bookings, including the failing one, stay in the cache for
            // the next call.
            try
            {
                foreach (var key in Cache.Keys(Fias.CacheTenantName))
                {
                    // An item that is not a Booking throws InvalidCastException, which the catch
                    // below logs.
                    var booking = (Booking)Cache.RetrieveItem(key, Fias.CacheTenantName);

                    // The booking is deleted from the cache only after this returns, so a booking
                    // whose processing throws is not lost.
                    SetEwsValues(booking);

                    //once we're done, delete from cache
                    Cache.DeleteItem(key, Fias.CacheTenantName);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, e.Message);
            }
        }

        /// <summary>
        /// Writes the booking's guest and room information to the EWS values of the room.
        /// </summary>
        /// <param name="booking">Contains Guest and Room information.</param>
        public void SetEwsValues(Booking booking)
        {
            CheckCancellationToken();

            // For example, "Room" and room number "101" give "Room101". A GRMS mapping may replace
            // this name in the next call.
            string roomTextAndNumber = RoomText + booking.RoomNumber;

            // Returns the name to use from now on, which may be the mapped one, and sets
            // ObjectsCreatedWithBookingValues.
            roomTextAndNumber = FindOrCreateRoomInEws(booking, roomTextAndNumber);

            // A room that was just created already holds this booking's values.
            if (ObjectsCreatedWithBookingValues)
            {
                return;
            }

            //check booking type and set occupied accordingly
            bool isRoomEmpty = UpdateRoomOccupancyValue(booking, roomTextAndNumber, false);
            // Occupancy is updated first because its result decides whether the guest fields below
            // are cleared or set.
            UpdateDepartureDateValue(booking, roomTextAndNumber);
            // isRoomEmpty is true only after a check-out that leaves nobody in the room. The name
            // is then cleared and the language set to "EA".
            UpdateGuestNameValue(booking, roomTextAndNumber, isRoomEmpty);
            UpdateGuestLanguageValue(booking, roomTextAndNumber, isRoomEmpty);

            // VIP status is kept only for the Infor and Optima extensions.
            if (Fias.IsInforExtension || Fias.IsOptimaExtension)
            {
                UpdateGuestVipStatus(booking, roomTextAndNumber, isRoomEmpty);
            }
        }

        /// <summary>
        /// Returns the room name to use and sets the flag. The flag is false when the room already
        /// exists or when anything throws, and true once a missing room has gone through creation.
        /// </summary>
        private string FindOrCreateRoomInEws(Booking booking, string roomTextAndNumber)
        {
            try
            {
                //deserialize the Csv Grms info
                var data = Fias.GetGrmsNamingInfo(this.FindOrCreateProcessorValue(Fias.GrmsNamingCsvInfoProcessorValueKey)) ?? new GrmsNamingFileInfoObjects();

                // A missing or empty GRMS mapping falls back to the plain RoomText plus number
                // naming.
                if (data.GrmsNamingInfos != null && data.GrmsNamingInfos.Count != 0)
                {
                    //if they contain the room number/name get the information
                    var grmsFileInfo = data.GrmsNamingInfos.FirstOrDefault(r => r.PmsRoom == roomTextAndNumber);

                    // The mapping is matched on PmsRoom against the full prefixed name, such as
                    // "Room101", not the bare number.
                    if (grmsFileInfo != null)
                    {
                        var floorName = grmsFileInfo.FloorNumber;
                        // The mapped RoomNumber becomes the whole folder name with no RoomText
                        // prefix. It also overwrites booking.RoomNumber, so later steps see the
                        // mapped number.
                        roomTextAndNumber = grmsFileInfo.RoomNumber;
                        booking.RoomNumber = grmsFileInfo.RoomNumber;

                        //check to see if the room exists before we create it again
                        if (CheckIfRoomExists(roomTextAndNumber))
                        {
                            // The room exists, so SetEwsValues goes on to update its values.
                            ObjectsCreatedWithBookingValues = false;
                            return roomTextAndNumber;
                        }

                        // Whether or not a container with the floor's name exists, folderName ends
                        // up equal to floorName. For example, floor "Floor 2" gives "Floor 2" in
                        // both branches.
                        var containerItems = DataAdapter.ContainerItems.Where(x => x.Name == floorName).ToList();
                        var folderName = string.Empty;

                        if (containerItems.Count == 0)
                        {
                            folderName = floorName;
                        }
                        else
                        {
                            // First container with the floor's name, searched across all
                            // containers the adapter holds.
                            var floorFolder = DataAdapter.ContainerItems.FirstOrDefault(x => x.Name == floorName);

                            if (floorFolder != null)
                            {
                                folderName = floorFolder.Name;
                            }
                        }

                        //check to see if the room exists before we create it again
                        if (DataAdapter.ContainerItems.Where(x => x.Name == roomTextAndNumber).ToList().Count == 0)
                            CreateRoom(booking, roomTextAndNumber, _sqlDataAccess, folderName);
                    }
                    else
                    {
                        //check to see if the room exists before we create it again
                        if (CheckIfRoomExists(roomTextAndNumber))
                        {
                            ObjectsCreatedWithBookingValues = false;
                            return roomTextAndNumber;
                        }

                        // No mapping entry for this room, so it is created without a floor folder.
                        CreateRoom(booking, roomTextAndNumber, _sqlDataAccess);
                    }
                }
                else
                {
                    //check to see if the room exists before we create it again
                    if (CheckIfRoomExists(roomTextAndNumber))
                    {
                        ObjectsCreatedWithBookingValues = false;
                        return roomTextAndNumber;
                    }

                    CreateRoom(booking, roomTextAndNumber, _sqlDataAccess);
                }

                // The room was not found and creation was requested, so SetEwsValues will skip the
                // value updates.
                ObjectsCreatedWithBookingValues = true;
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, e.Message);
                // This booking's values were not written, so the value updates still run.
                ObjectsCreatedWithBookingValues = false;
            }

            return roomTextAndNumber;
        }

        /// <summary>
        /// Creates the room through SQL with the booking's data. Booking types other than check-in,
        /// data change and check-out create nothing, yet the caller still sets the flag afterwards.
        /// </summary>
        private void CreateRoom(Booking booking, string roomTextAndNumber, SQL.ISqlDataAccess sqlDataAccess, string floorFolderName = null)
        {
            //strip Room Text from number to get plain room number
            var roomNumber = roomTextAndNumber.StartsWith(RoomText) ? roomTextAndNumber.Substring(RoomText.Length, roomTextAndNumber.Length - RoomText.Length) : roomTextAndNumber;

            // Optima takes the guest VIP status as a number, through its own data access.
            if (Fias.IsOptimaExtension)
            {
                // Only the local parameter is replaced; _sqlDataAccess keeps its implementation.
                // The connection string is reused.
                sqlDataAccess = new SQL.SqlDataAccessFactory().SqlDataAcess(SQL.Factories.Optima, sqlDataAccess.SqlConnectionString);
            }

            //Set occupancy status on which type of booking we receive
            switch (booking.BookingType)
            {
                // Check-in and data change share this path. The occupancy argument is 1 for
                // check-in and 0 for data change, and the current UTC time is passed together with
                // the DepartureDate label.
                case Fias.GuestCheckIn:
                case Fias.GuestDataChange:
                    if (Fias.IsOptimaExtension)
                    {
                        // int.Parse throws when ServerId is not numeric. Convert.ToInt32 turns a
                        // null VIP status into 0 but throws on non-numeric text. Either exception
                        // is logged by FindOrCreateRoomInEws, whose flag then stays false so the
                        // value updates run.
                        sqlDataAccess.CreateRoom(int.Parse(DataAdapter.ServerId), roomTextAndNumber, roomNumber,
                                                 booking.GuestFirstName + " " + booking.GuestLastName, GuestName,
                                                 booking.GuestLanguage, GuestLanguage,
                                                 DateTime.UtcNow, DepartureDate, Occupied, floorFolderName,
                                                 booking.BookingType == Fias.GuestCheckIn ? 1 : 0, Convert.ToInt32(booking.GuestVipStatus),
                                                 GuestVipStatus);
                        break;
                    }
                    // Non-Optima access receives the VIP status as the booking's text.
                    sqlDataAccess.CreateRoom(int.Parse(DataAdapter.ServerId), roomTextAndNumber, roomNumber,
                                             booking.GuestFirstName + " " + booking.GuestLastName, GuestName,
                                             booking.GuestLanguage, GuestLanguage,
                                             DateTime.UtcNow, DepartureDate, Occupied, floorFolderName,
                                             booking.BookingType == Fias.GuestCheckIn ? 1 : 0, booking.GuestVipStatus,
                                             GuestVipStatus);
                    break;
                // A room first seen on check-out is created empty, with occupancy 0, language "EN"
                // and a VIP status of 0 or "".
                case Fias.GuestCheckOut:
                    if (Fias.IsOptimaExtension)
                    {
                        sqlDataAccess.CreateRoom(int.Parse(DataAdapter.ServerId), roomTextAndNumber, roomNumber,
                                                 booking.GuestFirstName + " " + booking.GuestLastName, GuestName,
                                                 "EN", GuestLanguage,
                                                 DateTime.UtcNow, DepartureDate, Occupied, floorFolderName, 0, 0,
                                                 GuestVipStatus);
                        break;
                    }
                    sqlDataAccess.CreateRoom(int.Parse(DataAdapter.ServerId), roomTextAndNumber, roomNumber,
                                             booking.GuestFirstName + " " + booking.GuestLastName, GuestName,
                                             "EN", GuestLanguage,
                                             DateTime.UtcNow, DepartureDate, Occupied, floorFolderName, 0, "",
                                             GuestVipStatus);
                    break;
            }
        }

        /// <summary>
        /// Exact name match over every container item the adapter holds, not limited to this server
        /// or to the RoomText prefix.
        /// </summary>
        private bool CheckIfRoomExists(string roomTextAndNumber)
        {
            var roomsList = DataAdapter.ContainerItems.Where(x => x.Name == roomTextAndNumber).ToList();

            return roomsList.Count != 0;
        }

        /// <summary>
        /// The caller always passes false in isRoomEmpty. The result becomes true only when a
        /// check-out leaves the room without guests.
        /// </summary>
        private bool UpdateRoomOccupancyValue(Booking booking, string roomTextAndNumber, bool isRoomEmpty)
        {
            try
            {
                // Reuses the existing value under the room folder or creates one. EwsValueItem
                // returns null if its lookup throws, and the first .Value access then throws
                // inside this try.
                var roomOccValueItem = DataAdapter.ValueItems.FirstOrDefault(x => x.Parent.Name == roomTextAndNumber
                    && x.Name == Fias.OccupancyEwsName) ?? EwsValueItem(roomTextAndNumber, Fias.OccupancyEwsName);

                //set occupancy status to true
                switch (booking.BookingType)
                {
                    case Fias.GuestCheckIn:
                        // Shared bookings keep a guest count in the value: check-in adds one and
                        // check-out removes one. For example, "2" becomes 3 on check-in and 1 on
                        // check-out.
                        if (booking.SharedFlag)
                        {
                            //check to see if it is null and write the initial value to it if so
                            if (roomOccValueItem.Value == null)
                            {
                                DataAdapter.ModifyValueItemValue(roomOccValueItem, 1);
                            }
                            else
                            {
                                //need to check value and add to it
                                int sharedGuestNumber;
                                // Text that does not parse leaves 0, so the count restarts at 1.
                                int.TryParse(roomOccValueItem.Value, out sharedGuestNumber);

                                DataAdapter.ModifyValueItemValue(roomOccValueItem, sharedGuestNumber + 1);
                            }
                        }
                        else
                        {
                            // A non-shared check-in always sets the count to 1, whatever was
                            // stored before.
                            DataAdapter.ModifyValueItemValue(roomOccValueItem, 1);
                        }
                        break;

                    case Fias.GuestCheckOut:
                        if (booking.SharedFlag)
                        {
                            if (roomOccValueItem.Value == null)
                            {
                                // With no stored count, the value is given state Good instead of a
                                // number, and the room counts as empty.
                                DataAdapter.ModifyValueItemValue(roomOccValueItem, (EwsValueStateEnum?)EwsValueStateEnum.Good);
                                isRoomEmpty = true;
                            }
                            else
                            {
                                //need to check value and remove from it
                                int sharedGuestNumber;
                                int.TryParse(roomOccValueItem.Value, out sharedGuestNumber);

                                // Clamps bad or zero counts to 1, so the result is never below 0.
                                // For example, "0" or unparsable text gives 0 and marks the room
                                // empty, while "3" gives 2 and leaves guests in the room.
                                var guestNumber = sharedGuestNumber < 1 ? 1 : sharedGuestNumber;
                                var guestNumberUpdate = guestNumber - 1;

                                DataAdapter.ModifyValueItemValue(roomOccValueItem, guestNumberUpdate);

                                if (guestNumberUpdate == 0)
                                {
                                    isRoomEmpty = true;
                                }
                            }
                        }
                        else
                        {
                            DataAdapter.ModifyValueItemValue(roomOccValueItem, (EwsValueStateEnum?)EwsValueStateEnum.Good);
                            isRoomEmpty = true;
                        }
                        break;
                    // Data changes and other types leave occupancy untouched, and the room is not
                    // treated as empty.
                    default:
                        //not a message we care about
                        break;
                }
            }
            catch (Exception e)
            {
                // After an error the result stays false, so the guest fields are not cleared.
                Logger.LogError(LogCategory.Processor, e.Message);
            }

            return isRoomEmpty;
        }

        /// <summary>
        /// The lookup sits outside the try. An exception there reaches BookingMessageProcessed and
        /// stops the remaining bookings.
        /// </summary>
        private void UpdateDepartureDateValue(Booking booking, string roomTextAndNumber)
        {
            var roomDDValueItem = DataAdapter.ValueItems.FirstOrDefault(x => x.Parent.Name == roomTextAndNumber
                && x.Name == Fias.DepartureDayEwsName) ?? EwsValueItem(roomTextAndNumber, Fias.DepartureDayEwsName);

            //check departure date
            if (booking.GuestDepartureDateTime != null)
            {
                try
                {
                    //setup checkout time
                    var checkOutHour = Convert.ToInt32(CheckoutTime.Split(':')[0]);
                    var checkOutMinute = Convert.ToInt32(CheckoutTime.Split(':')[1]);

                    // A six-digit year-month-day string splits into three two-digit parts. Fewer
                    // than three parts, or an out-of-range month or day, throws and is logged.
                    var splitString = booking.GuestDepartureDateTime.SplitInParts(2).ToList();

                    // Year part yy first builds year yy, and AddYears(2000) moves it to 2000+yy.
                    // The time of day comes from the checkout setting.
                    var time = new DateTime(Convert.ToInt32(splitString[0]), Convert.ToInt32(splitString[1]),
                                            Convert.ToInt32(splitString[2]), checkOutHour, checkOutMinute, 0)
                        .AddYears(2000);

                    // The local checkout time is converted with this machine's zone, so the stored
                    // value is in UTC.
                    DataAdapter.ModifyValueItemValue(roomDDValueItem, time.ToUniversalTime());
                }
                catch (Exception ex)
                {
                    // Only the departure value is skipped; the name, language and VIP updates
                    // still run.
                    Logger.LogError("DataParser",
                                    "Guest Departure Date could not be updated. " + ex.Message,
                                    booking);
                }
            }
        }

        /// <summary>
        /// Clearing on an empty room takes priority. A shared check-out that leaves other guests in
        /// the room changes nothing.
        /// </summary>
        private void UpdateGuestNameValue(Booking booking, string roomTextAndNumber, bool isRoomEmpty)
        {
            try
            {
                var roomGNValueItem = DataAdapter.ValueItems.FirstOrDefault(x => x.Parent.Name == roomTextAndNumber
                    && x.Name == Fias.GuestNameEwsName) ?? EwsValueItem(roomTextAndNumber, Fias.GuestNameEwsName);

                // isRoomEmpty comes from UpdateRoomOccupancyValue, so this must run after it.
                if (isRoomEmpty)
                {
                    DataAdapter.ModifyValueItemValue(roomGNValueItem, string.Empty);
                }
                else if (booking.BookingType == Fias.GuestCheckIn || booking.BookingType == Fias.GuestDataChange)
                {
                    //Set Guest Name
                    DataAdapter.ModifyValueItemValue(roomGNValueItem, booking.GuestFirstName + " " + booking.GuestLastName);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, "Guest Name could not be updated. " + e.Message);
            }
        }

        private void UpdateGuestLanguageValue(Booking booking, string roomTextAndNumber, bool isRoomEmpty)
        {
            try
            {
                var roomGLValueItem = DataAdapter.ValueItems.FirstOrDefault(x => x.Parent.Name == roomTextAndNumber
                    && x.Name == Fias.GuestLanguageEwsName) ?? EwsValueItem(roomTextAndNumber, Fias.GuestLanguageEwsName);

                if (isRoomEmpty)
                {
                    // Writes "EA" when the room is emptied. A check-out that leaves guests in the
                    // room keeps the current language.
                    DataAdapter.ModifyValueItemValue(roomGLValueItem, "EA");
                }
                else if (booking.BookingType == Fias.GuestCheckIn || booking.BookingType == Fias.GuestDataChange)
                {
                    //Set Guest Language
                    DataAdapter.ModifyValueItemValue(roomGLValueItem, booking.GuestLanguage);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, "Guest Language could not be updated. " + e.Message);
            }
        }

        /// <summary>
        /// Writes the booking's VIP text unchanged. Only Optima room creation converts it to a
        /// number.
        /// </summary>
        private void UpdateGuestVipStatus(Booking booking, string roomTextAndNumber, bool isRoomEmpty)
        {
            try
            {
                var roomGVValueItem = DataAdapter.ValueItems.FirstOrDefault(x => x.Parent.Name == roomTextAndNumber
                    && x.Name == Fias.GuestVipStatusEwsName) ?? EwsValueItem(roomTextAndNumber, Fias.GuestVipStatusEwsName);

                if (isRoomEmpty)
                {
                    DataAdapter.ModifyValueItemValue(roomGVValueItem, "");
                }
                else if (booking.BookingType == Fias.GuestCheckIn || booking.BookingType == Fias.GuestDataChange)
                    //Set Guest VIP Status
                    DataAdapter.ModifyValueItemValue(roomGVValueItem, booking.GuestVipStatus);
            }
            catch (Exception e)
            {
                Logger.LogError(LogCategory.Processor, "Guest VIP Status could not be updated. " + e.Message);
            }
        }

        /// <summary>
        /// Returns a new value item created under the room folder. It returns a blank item attached
        /// to nothing when no folder has that name, and null when the lookup throws.
        /// </summary>
        private EwsValueItem EwsValueItem(string roomTextAndNumber, string valueName)
        {
            try
            {
                var roomFolder = DataAdapter.ContainerItems.FirstOrDefault(x => x.Name == roomTextAndNumber);
                var valueItem = new EwsValueItem();

                //in error cases we need to create room folders so we'll call the CreateValueItem method
                return roomFolder == null
                    ? valueItem
                    : CreateValueItem(valueName, valueItem, roomFolder);
            }
            catch (Exception ex)
            {
                Logger.LogError(LogCategory.Processor, "Value " + valueName + " could not be created. Exception : " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Each alternate id is the folder's AlternateId plus the value name, so each room gets its
        /// own ids. Every item is read-only and not forceable. Occupancy is Integer, departure is
        /// DateTime and the rest are String. An unknown name returns the blank item that was passed
        /// in.
        /// </summary>
        private EwsValueItem CreateValueItem(string valueName, EwsValueItem valueItem, EwsContainerItem roomFolder)
        {
            switch (valueName)
            {
                case Fias.OccupancyEwsName:
                    valueItem = DataAdapter.AddValueItem(roomFolder.AlternateId + valueName, valueName, Occupied,
                                                                    EwsValueTypeEnum.Integer, EwsValueWriteableEnum.ReadOnly, EwsValueForceableEnum.NotForceable,
                                                                    EwsValueStateEnum.Good, null, roomFolder);
                    break;
                case Fias.DepartureDayEwsName:
                    valueItem = DataAdapter.AddValueItem(roomFolder.AlternateId + valueName, valueName, DepartureDate,
                                                                    EwsValueTypeEnum.DateTime, EwsValueWriteableEnum.ReadOnly, EwsValueForceableEnum.NotForceable,
                                                                    EwsValueStateEnum.Good, null, roomFolder);
                    break;
                case Fias.GuestNameEwsName:
                    valueItem = DataAdapter.AddValueItem(roomFolder.AlternateId + valueName, valueName, GuestName,
                                                                    EwsValueTypeEnum.String, EwsValueWriteableEnum.ReadOnly,
                                                                    EwsValueForceableEnum.NotForceable,
                                                                    EwsValueStateEnum.Good, roomFolder: roomFolder);
                    break;
                case Fias.GuestLanguageEwsName:
                    valueItem = DataAdapter.AddValueItem(roomFolder.AlternateId + valueName, valueName, GuestLanguage,
                                                                    EwsValueTypeEnum.String, EwsValueWriteableEnum.ReadOnly, EwsValueForceableEnum.NotForceable,
                                                                    EwsValueStateEnum.Good, roomFolder: roomFolder);
                    break;
                case Fias.GuestVipStatusEwsName:
                    valueItem = DataAdapter.AddValueItem(roomFolder.AlternateId + valueName, valueName, GuestVipStatus,
                                                                    EwsValueTypeEnum.String, EwsValueWriteableEnum.ReadOnly,
                                                                    EwsValueForceableEnum.NotForceable,
                                                                    EwsValueStateEnum.Good, roomFolder: roomFolder);
                    break;
                default:
                    //not a value we're setting
                    break;
            }

            return valueItem;
        }

        /// <summary>
        /// Extracts the plain provider connection string from the Entity Framework connection
        /// string of the service database context. It is static because the constructor calls it.
        /// </summary>
        public static string GetSqlConnectionString()
        {
            string efConnectionString;
            // The context is disposed as soon as its connection string has been read.
            using (var dbContext = new Mongoose.Service.Data.MongooseDbContext())
            {
                efConnectionString = dbContext.ObjectContext.Connection.ConnectionString;
            }

            var pos = efConnectionString.IndexOf("provider connection string=", StringComparison.Ordinal);
            // Skips the marker plus one character, the opening quote. For example,
            // `metadata=m;provider connection string="data source=s;initial catalog=c";` leaves
            // `data source=s;initial catalog=c";`.
            efConnectionString = efConnectionString.Substring(pos + "provider connection string=\\".Length, efConnectionString.Length - pos - "provider connection string=\\".Length);
            // Replacing the quote-semicolon pair drops the closing quote, which gives `data
            // source=s;initial catalog=c;` in the example.
            return efConnectionString.Replace("\";", ";");
        }
    }

    /// <summary>
    /// Class for spliting the string
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Splits the specified string.
        /// </summary>
        /// <returns>Splitted eleements of string as IEnumerable string</returns>
        public static IEnumerable<string> SplitInParts(this string s, int partLength)
        {
            // Lazy, so nothing runs until it is enumerated. "12345" with 2 gives "12", "34" and
            // "5". An empty string yields nothing. partLength must be positive, because 0 never
            // advances i.
            for (var i = 0; i < s.Length; i += partLength)
            {
                yield return s.Substring(i, Math.Min(partLength, s.Length - i));
            }
        }
    }
}
