/*
 * Declares the room-creation contract shared by the three SQL Server implementations, which differ
 * only in how they type and store the guest VIP status.
 */
namespace SQL
{
    using System;

    public interface ISqlDataAccess
    {
        string SqlConnectionString { get; set; }

        string CreateRoomCommand { get; }

        /// <summary>
        /// Because the VIP arguments default to null here, a call through the interface that stops
        /// at occupancyCount binds to this overload, not the int one.
        /// </summary>
        int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage, string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription, string floorName, int occupancyCount, string guestVipStatus = null, string guestVipStatusDescription = null);

        int CreateRoom(int serverId, string roomName, string roomAlternateId, string guestName, string guestNameDescription, string guestLanguage, string guestLanguageDescription, DateTime departureDateTimeUtc, string departureDateDescription, string roomOccupancyDescription, string floorName, int occupancyCount, int guestVipStatus, string guestVipStatusDescription);
    }
}
