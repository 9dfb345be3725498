/*
 * Creates a floor, a room and five guest value items, including an integer VIP status, by running
 * one parameterised T-SQL batch per call. Only the int-VIP CreateRoom works: it opens its own
 * connection, binds the arguments to the batch variables, executes the batch and returns the
 * affected-row count, at most 7 for a fully new floor and room. The string overload always throws
 * NotSupportedException, and a call through the interface without VIP arguments reaches it through
 * its defaults.
 */
namespace SQL
{
    using System;
    using System.Data;
    using System.Data.SqlClient;

    public class SqlDataAccessOptima : ISqlDataAccess
    {
        public SqlDataAccessOptima(string sqlConnectionString)
        {
            this.SqlConnectionString = sqlConnectionString;
        }

        public string SqlConnectionString { get; set; }

        /// <summary>
        /// Stores RoomGV with type code 5, the code also used for the occupancy count, so both
        /// integer values share a code. Each insert runs only when the same server has no row with
        /// that alternate id, or for value items no item of that name under the room. Stored values
        /// are therefore never overwritten.
        /// </summary>
        public string CreateRoomCommand => "DECLARE @FloorFolderParentId int IF(@FloorName IS NOT NULL) BEGIN IF(SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @FloorName) IS NULL BEGIN INSERT INTO [dbo].[EwsContainerItems]([Name],[Description],[Type],AlternateId,EwsServerId,Parent_Id, [ParentChangedAt]) SELECT @FloorName, 'Floor', 0, @FloorName, @ServerId, NULL, GETUTCDATE() END SET @FloorFolderParentId = (SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @FloorName) SET @RoomAlternateId = @FloorName + '\\' + @RoomAlternateId END IF(SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @RoomAlternateId) IS NULL BEGIN INSERT INTO [dbo].[EwsContainerItems]([Name], [Description], [Type], AlternateId, EwsServerId, Parent_Id, [ParentChangedAt]) SELECT @RoomName, 'Room', 0, @RoomAlternateId, @ServerId, @FloorFolderParentId, GETUTCDATE() END DECLARE @RoomParentId int SET @RoomParentId = (SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @RoomAlternateId) IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGN') IS NULL BEGIN INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) SELECT 'RoomGN',@GuestNameDescription, 2, @GuestName, 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomGN',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() END IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGL') IS NULL BEGIN INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) SELECT 'RoomGL',@GuestLanguageDecscription, 2, @GuestLanguage, 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomGL',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() END IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomDD') IS NULL BEGIN INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) SELECT 'RoomDD',@DepartureDateDescription, 0, CONVERT(VARCHAR(33), @DepartureDateUTC, 126) , 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomDD',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() END IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomOCC') IS NULL BEGIN INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) SELECT 'RoomOCC',@RoomOccupancyDescription, 5, @RoomOccupancyCount , 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomOCC',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() END IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGV') IS NULL BEGIN INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) SELECT 'RoomGV',@GuestVipStatusDescription, 5, @GuestVipStatus, 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomGV',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() END";

        /// <summary>
        /// Rejects string VIP statuses; callers must pass an int, which also means supplying all
        /// fourteen arguments.
        /// </summary>
        public int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage, string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription, string floorName, int occupancyCount, string guestVipStatus = null, string guestVipStatusDescription = null)
        {
            throw new NotSupportedException();
        }

        public int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage, string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription, string floorName, int occupancyCount, int guestVipStatus, string guestVipStatusDescription)
        {
            // Each call makes a new connection, closed and disposed before returning; the instance
            // keeps nothing but the connection string.
            using (var connection = new SqlConnection(this.SqlConnectionString))
            using (var command = new SqlCommand(this.CreateRoomCommand, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@ServerId", serverId);
                command.Parameters.AddWithValue("@RoomName", roomName);
                command.Parameters.AddWithValue("@GuestName", guestName);
                command.Parameters.AddWithValue("@GuestNameDescription", guestNameDescription);
                // A null guest language becomes DBNull, so RoomGL is stored as NULL. The other
                // strings have no such mapping, and a null among them leaves its parameter unsent
                // and the batch fails.
                command.Parameters.AddWithValue("@GuestLanguage", (object)guestLanguage ?? DBNull.Value);
                // The name must match the batch's spelling, @GuestLanguageDecscription, or the
                // batch variable is never declared.
                command.Parameters.AddWithValue("@GuestLanguageDecscription", guestLanguageDescription);
                // The batch writes this as ISO 8601 text through CONVERT style 126; no time-zone
                // conversion happens here or in the batch.
                command.Parameters.AddWithValue("@DepartureDateUTC", departureDateTimeUtc);
                command.Parameters.AddWithValue("@DepartureDateDescription", departureDateDescription);
                command.Parameters.AddWithValue("@RoomOccupancyDescription", roomOccupancyDescription);
                command.Parameters.AddWithValue("@RoomOccupancyCount", occupancyCount);
                // The int is bound as it is and written to RoomGV only if the room has no item of
                // that name yet.
                command.Parameters.AddWithValue("@GuestVipStatus", guestVipStatus);
                // Must be non-null; a null value leaves the parameter unsent and the batch cannot
                // run.
                command.Parameters.AddWithValue("@GuestVipStatusDescription", guestVipStatusDescription);
                // Floor F2 and room 201 become F2\201 inside the batch, and that combined id must
                // fit within this explicit 4000-character size.
                command.Parameters.Add("@RoomAlternateId", SqlDbType.NVarChar, 4000);
                command.Parameters["@RoomAlternateId"].Value = roomAlternateId;
                command.Parameters.Add("@FloorName", SqlDbType.NVarChar, 4000);
                // Null and empty both become DBNull, which makes the batch skip the floor
                // container and create the room with a NULL parent.
                if (string.IsNullOrEmpty(floorName))
                {
                    command.Parameters["@FloorName"].Value = DBNull.Value;
                }
                else
                {
                    command.Parameters["@FloorName"].Value = floorName;
                }
                // Without a transaction, rows inserted before a failing statement stay committed
                // when this throws SqlException.
                var result = command.ExecuteNonQuery();
                connection.Close();
                return result;
            }
        }
    }
}
