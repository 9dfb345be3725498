/*
 * Creates a room in SQL Server for one server id: an optional floor container, the room container,
 * and three value items named RoomGL, RoomDD and RoomOCC under the room. Each row is inserted only
 * when no row with the same key exists yet. CreateRoom opens its own connection, binds the
 * parameters that the batch from CreateRoomCommand reads, runs that batch once and returns the
 * affected-row count.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace SQL
{
    /// <summary>
    /// Holds only a connection string, so every CreateRoom call opens and disposes its own
    /// connection.
    /// </summary>
    public class SqlDataAccessPep : ISqlDataAccess
    {
        public SqlDataAccessPep(string sqlConnectionString)
        {
            SqlConnectionString = sqlConnectionString;
        }

        /// <summary>
        /// Settable at any time; the new value is used from the next CreateRoom call on.
        /// </summary>
        public string SqlConnectionString { set; get; }

        public string CreateRoomCommand
        {
            get
            {
                return "" +
                    "DECLARE @FloorFolderParentId int " +
                    "IF(@FloorName IS NOT NULL) " +
                    "BEGIN " +
                    " IF(SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @FloorName) IS NULL " +
                    " BEGIN " +
                    " INSERT INTO [dbo].[EwsContainerItems]([Name],[Description],[Type],AlternateId,EwsServerId,Parent_Id, [ParentChangedAt]) " +
                    " SELECT @FloorName, 'Floor', 0, @FloorName, @ServerId, NULL, GETUTCDATE() " +
                    " END " +
                    " SET @FloorFolderParentId = (SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @FloorName) " +
                    " SET @RoomAlternateId = @FloorName + '\\' + @RoomAlternateId " +
                    "END " +
                    "IF(SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @RoomAlternateId) IS NULL " +
                    "BEGIN " +
                    "INSERT INTO [dbo].[EwsContainerItems]([Name], [Description], [Type], AlternateId, EwsServerId, Parent_Id, [ParentChangedAt]) " +
                    "SELECT @RoomName, 'Room', 0, @RoomAlternateId, @ServerId, @FloorFolderParentId, GETUTCDATE() " +
                    "END " +
                    "DECLARE @RoomParentId int " +
                    "SET @RoomParentId = (SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @RoomAlternateId) " +
                    "IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGL') IS NULL " +
                    "BEGIN " +
                    "INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) " +
                    "SELECT 'RoomGL',@GuestLanguageDecscription, 2, @GuestLanguage, 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomGL',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() " +
                    "END " +
                    "IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomDD') IS NULL " +
                    "BEGIN " +
                    "INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) " +
                    "SELECT 'RoomDD',@DepartureDateDescription, 0, CONVERT(VARCHAR(33), @DepartureDateUTC, 126) , 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomDD',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() " +
                    "END " +
                    "IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomOCC') IS NULL " +
                    "BEGIN " +
                    "INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) " +
                    "SELECT 'RoomOCC',@RoomOccupancyDescription, 5, @RoomOccupancyCount , 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomOCC',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() " +
                    "END";
            }
        }

        /// <summary>
        /// Returns ExecuteNonQuery's count of rows inserted by the batch. For a new floor and room
        /// that is 1 floor, 1 room and 3 value items, so 5. Repeating the same call returns 0
        /// because every insert is skipped.
        /// </summary>
        public int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage, string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription, string floorName, int occupancyCount, string guestVipStatus, string guestVipStatusDescription)
        {
            using (SqlConnection conn = new SqlConnection(SqlConnectionString))
            using (SqlCommand cmd = new SqlCommand(CreateRoomCommand, conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("@ServerId", serverId);
                cmd.Parameters.AddWithValue("@RoomName", roomName);
                // AddWithValue with a C# null does not send SQL NULL, so a missing language is
                // mapped to DBNull.Value.
                cmd.Parameters.AddWithValue("@GuestLanguage", (object)guestLanguage ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@GuestLanguageDecscription", guestLanguageDescription);
                cmd.Parameters.AddWithValue("@DepartureDateUTC", departureDateTimeUtc);
                cmd.Parameters.AddWithValue("@DepartureDateDescription", departureDateDescription);
                cmd.Parameters.AddWithValue("@RoomOccupancyDescription", roomOccupancyDescription);
                cmd.Parameters.AddWithValue("@RoomOccupancyCount", occupancyCount);
                // The batch reassigns @RoomAlternateId when it adds the floor prefix. A fixed
                // NVarChar(4000) size keeps the longer value from being cut to the length inferred
                // from the original string.
                cmd.Parameters.Add("@RoomAlternateId", SqlDbType.NVarChar, 4000);
                cmd.Parameters["@RoomAlternateId"].Value = roomAlternateId;
                cmd.Parameters.Add("@FloorName", SqlDbType.NVarChar, 4000);
                // An empty floor name counts as no floor. DBNull makes the batch's IS NOT NULL
                // test false, whereas "" would create a floor with an empty name and prefix the
                // room id with a lone backslash.
                if (string.IsNullOrEmpty(floorName))
                {
                    cmd.Parameters["@FloorName"].Value = System.DBNull.Value;
                }
                else
                {
                    cmd.Parameters["@FloorName"].Value = floorName;
                }
                int result = cmd.ExecuteNonQuery();
                // The using blocks would dispose the connection anyway. The explicit Close only
                // ends it before the result is returned.
                conn.Close();
                return result;
            }
        }

        /// <summary>
        /// Every call throws NotSupportedException; rooms are created through the overload that
        /// takes guestVipStatus as a string.
        /// </summary>
        public int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage, string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription, string floorName, int occupancyCount, int guestVipStatus, string guestVipStatusDescription)
        {
            throw new NotSupportedException();
        }
    }
}
