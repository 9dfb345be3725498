/*
 * Writes a checked-in room into a server's container tree as one T-SQL batch, then adds the room's
 * guest value entries. The factory picks one of two implementations from an enum value. Each one
 * keeps a connection string, opens its own connection on every CreateRoom call and runs its
 * CreateRoomCommand text with parameters bound from the arguments. The two scripts match except
 * that the Infor one also writes a RoomGV entry for VIP status. Inside the batch the steps run in
 * order: the floor container is found or made first, then the room under it, then the room's value
 * rows, and each lookup gives the parent id for the next step.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SQL
{
    public class SqlDataAccessFactory
    {
        /// <summary>
        /// Maps the enum value to a new instance bound to the given connection string. Each call
        /// returns a separate object and nothing is cached.
        /// </summary>
        public ISqlDataAccess SqlDataAcess(Factories factory, string sqlConnectionString) 
        {
            switch(factory)
            {
                case Factories.Infor:
                    return new SqlDataAccessInfor(sqlConnectionString);
                case Factories.Base:
                    return new SqlDataAccessBase(sqlConnectionString);
            }
            // Reached only for values outside the two named members, for example an integer cast
            // to Factories.
            throw new ArgumentException();
        }
    }

    /// <summary>
    /// Variant whose script writes five value entries for each room, including the VIP status entry
    /// RoomGV. The Base variant writes four.
    /// </summary>
    public class SqlDataAccessInfor : ISqlDataAccess
    {
        public SqlDataAccessInfor(string sqlConnectionString)
        {
            this.SqlConnectionString = sqlConnectionString;
        }
        /// <summary>
        /// Read on every CreateRoom call, so a change here only affects calls made after it.
        /// </summary>
        public string SqlConnectionString { get; set; }

        /// <summary>
        /// Returns the batch as a verbatim string, so the backslash inside '\' reaches SQL as
        /// literal text. Every insert is guarded by an existence check, so running the batch again
        /// for the same room creates nothing new and leaves existing entries and their values as
        /// they were. Guest data is written only when an entry is first created.
        /// </summary>
        public string CreateRoomCommand
        {
            get
            {
                // If @FloorName is set, the floor folder is found or created with AlternateId
                // equal to the floor name and no parent, and the room id gets the floor as a
                // prefix. If @FloorName is NULL, @FloorFolderParentId stays NULL and the room has
                // no parent. Example: floor F2 and room 201 give a room AlternateId of F2\201 and
                // value AlternateIds such as F2\201\RoomGN. All lookups are filtered by @ServerId,
                // so the same names under another server are separate items. RoomDD stores the
                // departure time as ISO 8601 text through CONVERT style 126.
                return @"DECLARE @FloorFolderParentId int
	                    IF(@FloorName IS NOT NULL)
		                    BEGIN
			                    IF(SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @FloorName) IS NULL
				                    BEGIN
					                    INSERT INTO [dbo].[EwsContainerItems]([Name],[Description],[Type],AlternateId,EwsServerId,Parent_Id, [ParentChangedAt])
					                    SELECT @FloorName, 'Floor', 0, @FloorName, @ServerId, NULL, GETUTCDATE()
				                    END
			                    SET @FloorFolderParentId = (SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @FloorName)
			                    SET @RoomAlternateId = @FloorName + '\' + @RoomAlternateId
		                    END

	                    IF(SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @RoomAlternateId) IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsContainerItems]([Name], [Description], [Type], AlternateId, EwsServerId, Parent_Id, [ParentChangedAt])
			                    SELECT @RoomName, 'Room', 0, @RoomAlternateId, @ServerId, @FloorFolderParentId, GETUTCDATE()
		                    END

	                    DECLARE @RoomParentId int
	                    SET @RoomParentId = (SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @RoomAlternateId)

	                    IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGN') IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt])
			                    SELECT 'RoomGN',@GuestNameDescription, 2, @GuestName, 0,	0,	NULL,	CAST(@RoomAlternateId AS nvarchar(MAX)) + '\RoomGN',	@ServerId,	@RoomParentId,	1,	NULL, GETUTCDATE(), GETUTCDATE()
		                    END
	                    IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGL') IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt])
			                    SELECT 'RoomGL',@GuestLanguageDecscription, 2, @GuestLanguage, 0,	0,	NULL,	CAST(@RoomAlternateId AS nvarchar(MAX)) + '\RoomGL',	@ServerId,	@RoomParentId,	1,	NULL, GETUTCDATE(), GETUTCDATE()
		                    END
	                    IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomDD') IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt])
			                    SELECT 'RoomDD',@DepartureDateDescription, 0, CONVERT(VARCHAR(33), @DepartureDateUTC, 126) , 0,	0,	NULL,	CAST(@RoomAlternateId AS nvarchar(MAX)) + '\RoomDD',	@ServerId,	@RoomParentId,	1,	NULL, GETUTCDATE(), GETUTCDATE()
		                    END
	                    IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomOCC') IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt])
			                    SELECT 'RoomOCC',@RoomOccupancyDescription, 5, @RoomOccupancyCount , 0,	0,	NULL,	CAST(@RoomAlternateId AS nvarchar(MAX)) + '\RoomOCC',	@ServerId,	@RoomParentId,	1,	NULL, GETUTCDATE(), GETUTCDATE()
		                    END
	                    IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGV') IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt])
			                    SELECT 'RoomGV',@GuestVipStatusDescription, 2, @GuestVipStatus, 0,	0,	NULL,	CAST(@RoomAlternateId AS nvarchar(MAX)) + '\RoomGV',	@ServerId,	@RoomParentId,	1,	NULL, GETUTCDATE(), GETUTCDATE()
		                    END";
            }
        }
        /// <summary>
        /// Binds each placeholder the script uses and runs the whole batch in one ExecuteNonQuery
        /// call. The using block disposes the connection even when the command throws. The result
        /// is the affected-row count SqlClient reports, which here comes from the inserts that ran.
        /// For example, a new room under a new floor gives one floor row, one room row and five
        /// value rows, so seven.
        /// </summary>
        public int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage,
                                string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription,
                                string floorName, int occupancyCount, string guestVipStatus, string guestVipStatusDescription)
        {
            using (var conn = new SqlConnection(SqlConnectionString))
            // The command text comes from the property, so the script and this method must
            // stay in step. Each @ name the script uses, other than the variables it declares
            // itself, needs a parameter below.
            using (var command = new SqlCommand(CreateRoomCommand, conn))
            {
                conn.Open();
                command.Parameters.AddWithValue("@ServerId", serverId);
                command.Parameters.AddWithValue("@RoomName", roomName);
                command.Parameters.AddWithValue("@GuestName", guestName);
                command.Parameters.AddWithValue("@GuestNameDescription", guestNameDescription);
                command.Parameters.AddWithValue("@GuestLanguage", (object)guestLanguage ?? DBNull.Value);
                command.Parameters.AddWithValue("@GuestLanguageDecscription", guestLanguageDescription);
                // Sent as a DateTime. The script turns it into ISO 8601 text for the RoomDD value.
                command.Parameters.AddWithValue("@DepartureDateUTC", departureDateTimeUtc);
                command.Parameters.AddWithValue("@DepartureDateDescription", departureDateDescription);
                command.Parameters.AddWithValue("@RoomOccupancyDescription", roomOccupancyDescription);
                command.Parameters.AddWithValue("@RoomOccupancyCount", occupancyCount);
                // The VIP arguments default to null on the interface. A parameter whose Value is
                // null is not sent at all, so null is mapped to DBNull; this keeps @GuestVipStatus
                // defined and stores SQL NULL.
                command.Parameters.AddWithValue("@GuestVipStatus", (object)guestVipStatus ?? DBNull.Value);
                command.Parameters.AddWithValue("@GuestVipStatusDescription", (object)guestVipStatusDescription ?? DBNull.Value);
                // A fixed size of 4000 leaves room for the script to put the floor name and a
                // backslash in front of this variable. A size taken from the value's own length
                // could cut the longer id short.
                command.Parameters.Add("@RoomAlternateId", SqlDbType.NVarChar, 4000);
                command.Parameters["@RoomAlternateId"].Value = roomAlternateId;
                command.Parameters.Add("@FloorName", SqlDbType.NVarChar, 4000);
                // An empty floor name counts as no floor. The script only tests IS NOT NULL, so an
                // empty string would otherwise create a floor folder with an empty name and prefix
                // the room id with a lone backslash.
                if (String.IsNullOrEmpty(floorName))
                {
                    command.Parameters["@FloorName"].Value = DBNull.Value;
                }
                else
                {
                    command.Parameters["@FloorName"].Value = floorName;
                }

                // Runs the batch as one statement sequence. If any insert fails, the exception
                // comes out here, and rows inserted before it in the batch are not rolled back by
                // this code.
                var result = command.ExecuteNonQuery();
                conn.Close();
                return result;
            }
        }
    }
    /// <summary>
    /// Variant without VIP status. Its script stops after RoomOCC, and its CreateRoom accepts the
    /// two VIP arguments but never binds them.
    /// </summary>
    public class SqlDataAccessBase : ISqlDataAccess
    {
        public SqlDataAccessBase(string sqlConnectionString)
        {
            this.SqlConnectionString = sqlConnectionString;
        }
        public string SqlConnectionString { get; set; }

        public string CreateRoomCommand
        {
            get
            {
                // Same steps, guards and id scheme as the Infor script, minus the RoomGV block, so
                // a room created here gets four value entries.
                return @"DECLARE @FloorFolderParentId int
	                    IF(@FloorName IS NOT NULL)
		                    BEGIN
			                    IF(SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @FloorName) IS NULL
				                    BEGIN
					                    INSERT INTO [dbo].[EwsContainerItems]([Name],[Description],[Type],AlternateId,EwsServerId,Parent_Id, [ParentChangedAt])
					                    SELECT @FloorName, 'Floor', 0, @FloorName, @ServerId, NULL, GETUTCDATE()
				                    END
			                    SET @FloorFolderParentId = (SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @FloorName)
			                    SET @RoomAlternateId = @FloorName + '\' + @RoomAlternateId
		                    END

	                    IF(SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @RoomAlternateId) IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsContainerItems]([Name], [Description], [Type], AlternateId, EwsServerId, Parent_Id, [ParentChangedAt])
			                    SELECT @RoomName, 'Room', 0, @RoomAlternateId, @ServerId, @FloorFolderParentId, GETUTCDATE()
		                    END

	                    DECLARE @RoomParentId int
	                    SET @RoomParentId = (SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @RoomAlternateId)

	                    IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGN') IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt])
			                    SELECT 'RoomGN',@GuestNameDescription, 2, @GuestName, 0,	0,	NULL,	CAST(@RoomAlternateId AS nvarchar(MAX)) + '\RoomGN',	@ServerId,	@RoomParentId,	1,	NULL, GETUTCDATE(), GETUTCDATE()
		                    END
	                    IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGL') IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt])
			                    SELECT 'RoomGL',@GuestLanguageDecscription, 2, @GuestLanguage, 0,	0,	NULL,	CAST(@RoomAlternateId AS nvarchar(MAX)) + '\RoomGL',	@ServerId,	@RoomParentId,	1,	NULL, GETUTCDATE(), GETUTCDATE()
		                    END
	                    IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomDD') IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt])
			                    SELECT 'RoomDD',@DepartureDateDescription, 0, CONVERT(VARCHAR(33), @DepartureDateUTC, 126) , 0,	0,	NULL,	CAST(@RoomAlternateId AS nvarchar(MAX)) + '\RoomDD',	@ServerId,	@RoomParentId,	1,	NULL, GETUTCDATE(), GETUTCDATE()
		                    END
	                    IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomOCC') IS NULL
		                    BEGIN
			                    INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt])
			                    SELECT 'RoomOCC',@RoomOccupancyDescription, 5, @RoomOccupancyCount , 0,	0,	NULL,	CAST(@RoomAlternateId AS nvarchar(MAX)) + '\RoomOCC',	@ServerId,	@RoomParentId,	1,	NULL, GETUTCDATE(), GETUTCDATE()
		                    END";
            }
        }

        public int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage,
                                string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription,
                                string floorName, int occupancyCount, string guestVipStatus, string guestVipStatusDescription)
        {
            using (var conn = new SqlConnection(SqlConnectionString))
            using (var command = new SqlCommand(CreateRoomCommand, conn))
            {
                conn.Open();
                command.Parameters.AddWithValue("@ServerId", serverId);
                command.Parameters.AddWithValue("@RoomName", roomName);
                command.Parameters.AddWithValue("@GuestName", guestName);
                command.Parameters.AddWithValue("@GuestNameDescription", guestNameDescription);
                command.Parameters.AddWithValue("@GuestLanguage", (object)guestLanguage ?? DBNull.Value);
                command.Parameters.AddWithValue("@GuestLanguageDecscription", guestLanguageDescription);
                command.Parameters.AddWithValue("@DepartureDateUTC", departureDateTimeUtc);
                command.Parameters.AddWithValue("@DepartureDateDescription", departureDateDescription);
                command.Parameters.AddWithValue("@RoomOccupancyDescription", roomOccupancyDescription);
                command.Parameters.AddWithValue("@RoomOccupancyCount", occupancyCount);
                // Sized explicitly for the same reason as in the Infor variant: the script may
                // lengthen it with the floor prefix.
                command.Parameters.Add("@RoomAlternateId", SqlDbType.NVarChar, 4000);
                command.Parameters["@RoomAlternateId"].Value = roomAlternateId;
                command.Parameters.Add("@FloorName", SqlDbType.NVarChar, 4000);
                if (String.IsNullOrEmpty(floorName))
                {
                    command.Parameters["@FloorName"].Value = DBNull.Value;
                }
                else
                {
                    command.Parameters["@FloorName"].Value = floorName;
                }

                var result = command.ExecuteNonQuery();
                conn.Close();
                return result;
            }
        }
    }

    /// <summary>
    /// Chooses the implementation in SqlDataAccessFactory. A new member also needs a case there, or
    /// the factory throws.
    /// </summary>
    public enum Factories
    {
        Infor,
        Base
    }

    /// <summary>
    /// Shared contract for both variants, so callers can switch between them through the factory
    /// without changing their CreateRoom calls.
    /// </summary>
    public interface ISqlDataAccess
    {
        string SqlConnectionString { get; set; }
        /// <summary>
        /// Exposes the batch text that CreateRoom runs. Both implementations return the same
        /// literal on every read.
        /// </summary>
        string CreateRoomCommand { get; }

        /// <summary>
        /// The VIP arguments are optional so callers using the Base variant can leave them out. The
        /// classes declare no defaults of their own, so the null defaults apply only when the call
        /// is made through this interface type.
        /// </summary>
        int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage,
                        string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription,
                        string floorName, int occupancyCount, string guestVipStatus = null, string guestVipStatusDescription = null);
    }
}
