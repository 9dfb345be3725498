/*
 * Creates a floor, a room and four guest value items in the EwsContainerItems and EwsValueItems
 * tables by running one parameterised T-SQL batch per call, without any VIP value. CreateRoom
 * opens its own connection from SqlConnectionString, binds the arguments to the variable names the
 * batch reads, runs the batch and returns the affected-row count. Each insert is guarded by an
 * existence check, so a repeated call adds nothing and leaves stored values as they were. The
 * int-VIP overload is not supported.
 */
namespace SQL
{
    using System;
    using System.Data;
    using System.Data.SqlClient;

    public class SqlDataAccessBase : ISqlDataAccess
    {
        public SqlDataAccessBase(string sqlConnectionString)
        {
            this.SqlConnectionString = sqlConnectionString;
        }

        /// <summary>
        /// Read on every CreateRoom call, so a change takes effect from the next call.
        /// </summary>
        public string SqlConnectionString { get; set; }

        public string CreateRoomCommand => "DECLARE @FloorFolderParentId int IF(@FloorName IS NOT NULL) BEGIN IF(SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @FloorName) IS NULL BEGIN INSERT INTO [dbo].[EwsContainerItems]([Name],[Description],[Type],AlternateId,EwsServerId,Parent_Id, [ParentChangedAt]) SELECT @FloorName, 'Floor', 0, @FloorName, @ServerId, NULL, GETUTCDATE() END SET @FloorFolderParentId = (SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @FloorName) SET @RoomAlternateId = @FloorName + '\\' + @RoomAlternateId END IF(SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @RoomAlternateId) IS NULL BEGIN INSERT INTO [dbo].[EwsContainerItems]([Name], [Description], [Type], AlternateId, EwsServerId, Parent_Id, [ParentChangedAt]) SELECT @RoomName, 'Room', 0, @RoomAlternateId, @ServerId, @FloorFolderParentId, GETUTCDATE() END DECLARE @RoomParentId int SET @RoomParentId = (SELECT Id From [dbo].[EwsContainerItems] WHERE EwsServerId = @ServerId AND AlternateId = @RoomAlternateId) IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGN') IS NULL BEGIN INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) SELECT 'RoomGN',@GuestNameDescription, 2, @GuestName, 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomGN',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() END IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomGL') IS NULL BEGIN INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) SELECT 'RoomGL',@GuestLanguageDecscription, 2, @GuestLanguage, 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomGL',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() END IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomDD') IS NULL BEGIN INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) SELECT 'RoomDD',@DepartureDateDescription, 0, CONVERT(VARCHAR(33), @DepartureDateUTC, 126) , 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomDD',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() END IF(SELECT Id FROM [dbo].[EwsValueItems] WHERE EwsServerId = @ServerId AND Parent_Id = @RoomParentId AND Name = 'RoomOCC') IS NULL BEGIN INSERT INTO [dbo].[EwsValueItems]([Name], [Description], [Type], [Value], [Writeable], [State], [Unit], [AlternateId], [EwsServerId], [Parent_Id], [Forceable], [Enum_Id], [LastModified], [ParentChangedAt]) SELECT 'RoomOCC',@RoomOccupancyDescription, 5, @RoomOccupancyCount , 0,\t0,\tNULL,\tCAST(@RoomAlternateId AS nvarchar(MAX)) + '\\RoomOCC',\t@ServerId,\t@RoomParentId,\t1,\tNULL, GETUTCDATE(), GETUTCDATE() END";

        /// <summary>
        /// The VIP arguments are accepted for the interface but never sent. Returns the number of
        /// rows inserted: up to 6 for a new floor and room, and 0 on a repeat call. A null guest
        /// language is stored as NULL. The remaining string arguments must not be null, because a
        /// null value is not sent as a parameter.
        /// </summary>
        public int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage, string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription, string floorName, int occupancyCount, string guestVipStatus, string guestVipStatusDescription)
        {
            // Each call uses a fresh connection that the using blocks dispose, so calls share
            // nothing beyond the connection string.
            using (var connection = new SqlConnection(this.SqlConnectionString))
            using (var command = new SqlCommand(this.CreateRoomCommand, connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@ServerId", serverId);
                command.Parameters.AddWithValue("@RoomName", roomName);
                command.Parameters.AddWithValue("@GuestName", guestName);
                command.Parameters.AddWithValue("@GuestNameDescription", guestNameDescription);
                command.Parameters.AddWithValue("@GuestLanguage", (object)guestLanguage ?? DBNull.Value);
                // The parameter name keeps the batch's own spelling, @GuestLanguageDecscription;
                // renaming one without the other leaves the batch variable undeclared and the
                // command fails.
                command.Parameters.AddWithValue("@GuestLanguageDecscription", guestLanguageDescription);
                // The batch stores this as ISO 8601 text through CONVERT style 126; no time-zone
                // conversion happens here or in the batch.
                command.Parameters.AddWithValue("@DepartureDateUTC", departureDateTimeUtc);
                command.Parameters.AddWithValue("@DepartureDateDescription", departureDateDescription);
                command.Parameters.AddWithValue("@RoomOccupancyDescription", roomOccupancyDescription);
                command.Parameters.AddWithValue("@RoomOccupancyCount", occupancyCount);
                // Given an explicit 4000-character size because the batch reassigns this variable
                // to the floor-prefixed id, which is longer than the value passed in; the combined
                // id must fit within that size.
                command.Parameters.Add("@RoomAlternateId", SqlDbType.NVarChar, 4000);
                command.Parameters["@RoomAlternateId"].Value = roomAlternateId;
                command.Parameters.Add("@FloorName", SqlDbType.NVarChar, 4000);
                // An empty floor name counts as no floor: the batch then skips the floor
                // container, gives the room a NULL parent and keeps the room id unprefixed.
                if (string.IsNullOrEmpty(floorName))
                {
                    command.Parameters["@FloorName"].Value = DBNull.Value;
                }
                else
                {
                    command.Parameters["@FloorName"].Value = floorName;
                }
                // The batch runs without a transaction, so if a later statement raises
                // SqlException here, rows inserted before it stay committed.
                var result = command.ExecuteNonQuery();
                connection.Close();
                return result;
            }
        }

        /// <summary>
        /// Callers of this class must use the string overload; this form always throws
        /// NotSupportedException.
        /// </summary>
        public int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage, string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription, string floorName, int occupancyCount, int guestVipStatus, string guestVipStatusDescription)
        {
            throw new NotSupportedException();
        }
    }
}
