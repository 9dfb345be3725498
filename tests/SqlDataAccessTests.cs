/*
 * Tests room creation through the SQL data-access classes against the EWS store. A theory crosses
 * four access names with three floor/language rows and checks the room, its optional floor parent,
 * the value items for that access type and the count returned. A second call must insert nothing.
 * A separate test expects the Infor access to fail without a VIP status and insert nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mongoose.Ews.Server.Data;
using SQL;
using Xunit;
using static BRARETIA.Tests.Harness;

namespace BRARETIA.Tests
{
    public class SqlDataAccessTests
    {
        /// <summary>
        /// Four names times three rows gives twelve cases; the rows cover a language, a floor with
        /// a language, and neither.
        /// </summary>
        public static IEnumerable<object[]> DataAccesses =>
            from name in new[] { "Base", "Infor", "Optima", "Pep" }
            from row in new[] { new[] { null, "EN" }, new[] { "Floor 2", "EN" }, new string[] { null, null } }
            select new object[] { name, row[0], row[1] };

        [Theory]
        [MemberData(nameof(DataAccesses))]
        public void DataAccessCreatesRoomOnce(string name, string floor, string language)
        {
            Reset();
            var access = name == "Pep"
                ? new SqlDataAccessPep(SqlConnectionString)
                : new SqlDataAccessFactory().SqlDataAcess((Factories)Enum.Parse(typeof(Factories), name), SqlConnectionString);
            var departure = new DateTime(2026, 12, 31, 12, 0, 0);
            // Optima takes the VIP status as the integer 3, the others as the string "Gold".
            Func<int> createRoom = () => name == "Optima"
                ? access.CreateRoom(7, "Room201", "201", "John Smith", "Guest Name", language, "Guest Language", departure, "Departure Date", "Occupancy Status", floor, 1, 3, "Guest VIP Status")
                : access.CreateRoom(7, "Room201", "201", "John Smith", "Guest Name", language, "Guest Language", departure, "Departure Date", "Occupancy Status", floor, 1, "Gold", "Guest VIP Status");

            var inserted = createRoom();

            var room = EwsStore.EwsContainerItems.Single(c => c.Name == "Room201");
            Assert.Equal(floor == null ? "201" : "Floor 2\\201", room.AlternateId);
            Assert.Equal(floor, EwsStore.EwsContainerItems.SingleOrDefault(c => c.Id == room.Parent_Id)?.Name);
            // Only value items under this room and server id 7, the first CreateRoom argument, are
            // counted.
            var values = EwsStore.EwsValueItems.Where(v => v.Parent_Id == room.Id && v.EwsServerId == 7).ToDictionary(v => v.Name);
            var expected = new Dictionary<string, string[]>
            {
                { "Base", new[] { "RoomDD", "RoomGL", "RoomGN", "RoomOCC" } },
                { "Infor", new[] { "RoomDD", "RoomGL", "RoomGN", "RoomGV", "RoomOCC" } },
                { "Optima", new[] { "RoomDD", "RoomGL", "RoomGN", "RoomGV", "RoomOCC" } },
                { "Pep", new[] { "RoomDD", "RoomGL", "RoomOCC" } },
            }[name];
            Assert.Equal(expected, values.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "2026-12-31T12:00:00", language, "1", room.AlternateId + "\\RoomGL" },
                new[] { values["RoomDD"].Value, values["RoomGL"].Value, values["RoomOCC"].Value, values["RoomGL"].AlternateId });
            // For example, Base with a floor inserts 4 value items, the room and the floor, so 6
            // is returned; without a floor it is 5.
            Assert.Equal(expected.Length + 1 + (floor == null ? 0 : 1), inserted);

            // A second call for the same room returns 0, and the value count stays at
            // expected.Length.
            Assert.Equal(0, createRoom());
            Assert.Equal(expected.Length, EwsStore.EwsValueItems.Count);
        }

        [Fact]
        public void InforWithoutVipStatusFailsBeforeInsertingAnything()
        {
            Reset();
            var access = new SqlDataAccessFactory().SqlDataAcess(Factories.Infor, SqlConnectionString);
            // This overload gets no VIP status; the error must name @GuestVipStatus and leave no
            // container behind.
            var error = Assert.Throws<InvalidOperationException>(() => access.CreateRoom(7, "Room201", "201", "John Smith", "Guest Name", "EN",
                "Guest Language", DateTime.UtcNow, "Departure Date", "Occupancy Status", null, 1));
            Assert.Contains("@GuestVipStatus", error.Message);
            Assert.Empty(EwsStore.EwsContainerItems);
        }
    }
}
