/*
 * Tests that server manager processors turn cached bookings into EWS room containers and value
 * items. Each step caches a framed record through an interface processor of the same vendor, runs
 * the manager once, and requires an empty result and an emptied cache. Create resets the shared
 * stores before the manager is built. The interface processor is then created directly so that
 * nothing is reset a second time. The tests cover check-in, change and check-out, shared rooms,
 * the Optima VIP value, and room placement from a GRMS naming CSV.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BRARETIA.FiasProtocol;
using Mongoose.Ews.Server.Data;
using Xunit;
using static BRARETIA.Tests.Harness;

namespace BRARETIA.Tests
{
    public class ServerManagerProcessorTests
    {
        private static void Process(InterfaceProcessorBase interfaceProcessor, ServerManagerProcessorBase manager, string record)
        {
            // The booking type is the record's first two characters, for example "GI" from
            // "GI|RN101|...".
            interfaceProcessor.AddBookingInCache(Stx + record + Etx, record.Substring(0, 2));
            Assert.Empty(manager.Execute(CancellationToken.None));
            // A zero count after the run shows the manager took the booking out of the cache.
            Assert.Equal(0, interfaceProcessor.BookingsInCache());
        }

        [Fact]
        public void CachedCheckInChangeAndCheckOutBecomeRoomValues()
        {
            var manager = Create<ElteVia.ServerManagerProcessor>();
            var interfaceProcessor = (InterfaceProcessorBase)HostExample.Program.Create(typeof(ElteVia.InterfaceProcessor));

            Process(interfaceProcessor, manager, "GI|RN101|G#1001|GNSmith|GFJohn|GLEN|GD261231|GSN|GV3|");
            Assert.True(manager.DataAdapter.Server.IsRunning);
            var room = EwsStore.EwsContainerItems.Single();
            // From "RN101" the room is named "Room101", with "101" as its alternate id and "Room"
            // as its description.
            Assert.Equal(new[] { "Room101", "101", "Room" }, new[] { room.Name, room.AlternateId, room.Description });
            var values = Room("Room101");
            Assert.Equal(new[] { "RoomDD", "RoomGL", "RoomGN", "RoomOCC" }, values.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "John Smith", "EN", "1" }, new[] { values["RoomGN"], values["RoomGL"], values["RoomOCC"] });

            // The departure is stored in UTC; here the machine is five hours west of it.
            var zone = Environment.GetEnvironmentVariable("TZ");
            // Bogota is UTC-5. ClearCachedData makes TimeZoneInfo read the changed TZ, and the
            // finally block restores it even if Process fails.
            Environment.SetEnvironmentVariable("TZ", "America/Bogota");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Process(interfaceProcessor, manager, "GC|RN101|G#1001|GNSmith|GFJane|GLDE|GD270102|GSN|");
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
            values = Room("Room101");
            Assert.Equal(new[] { "Jane Smith", "DE", "1" }, new[] { values["RoomGN"], values["RoomGL"], values["RoomOCC"] });
            // GD270102 becomes 2 January 2027. The expected 17:00 UTC is 12:00 local time plus the
            // five-hour offset.
            Assert.Equal("2027-01-02T17:00:00", values["RoomDD"]);

            Process(interfaceProcessor, manager, "GO|RN101|G#1001|GSN|");
            values = Room("Room101");
            // After check-out the name is cleared, the language becomes "EA" and occupancy is
            // null, but the single container is still there, so the room is kept.
            Assert.Equal(new[] { "", "EA", null }, new[] { values["RoomGN"], values["RoomGL"], values["RoomOCC"] });
            Assert.Single(EwsStore.EwsContainerItems);
        }

        [Fact]
        public void SharedRoomCountsItsGuests()
        {
            var manager = Create<OnQ.ServerManagerProcessor>();
            var interfaceProcessor = (InterfaceProcessorBase)HostExample.Program.Create(typeof(OnQ.InterfaceProcessor));

            Process(interfaceProcessor, manager, "GI|RN301|GNSmith|GFJohn|GLEN|GSY|");
            Process(interfaceProcessor, manager, "GI|RN301|GNJones|GFJane|GLEN|GSY|");
            // Both check-ins carry GSY and go to the same room, so occupancy counts 2 guests
            // instead of the second one replacing the first.
            Assert.Equal("2", Room("Room301")["RoomOCC"]);

            Process(interfaceProcessor, manager, "GO|RN301|GSY|");
            // After one shared check-out the occupancy drops to 1 and the name shown is the
            // remaining, later guest.
            Assert.Equal(new[] { "1", "Jane Jones" }, new[] { Room("Room301")["RoomOCC"], Room("Room301")["RoomGN"] });
            Process(interfaceProcessor, manager, "GO|RN301|GSY|");
            Assert.Equal(new[] { "0", "" }, new[] { Room("Room301")["RoomOCC"], Room("Room301")["RoomGN"] });
        }

        [Fact]
        public void OptimaRoomCarriesGuestVipStatusFromBooking()
        {
            var manager = Create<Optima.ServerManagerProcessor>();
            var interfaceProcessor = (InterfaceProcessorBase)HostExample.Program.Create(typeof(Optima.InterfaceProcessor));

            Process(interfaceProcessor, manager, "GI|RN101|GNSmith|GFJohn|GLEN|GSN|GV3|");
            var vip = EwsStore.EwsValueItems.Single(v => v.Name == "RoomGV");
            // The VIP value item is expected to be typed Integer and described as "Guest VIP
            // Status".
            Assert.Equal(new object[] { "3", Ews.Common.EwsValueTypeEnum.Integer, "Guest VIP Status" }, new object[] { vip.Value, vip.Type, vip.Description });

            Process(interfaceProcessor, manager, "GC|RN101|GNSmith|GFJohn|GLEN|GSN|GV5|");
            Assert.Equal("5", Room("Room101")["RoomGV"]);
        }

        [Fact]
        public void GrmsNamingCsvPutsRoomUnderItsFloor()
        {
            var manager = Create<PrologicFirst.ServerManagerProcessor>();
            var interfaceProcessor = (InterfaceProcessorBase)HostExample.Program.Create(typeof(PrologicFirst.InterfaceProcessor));
            var csv = Fias.CsvDirectory + "\\GRMSNaming.csv";
            Directory.CreateDirectory(Fias.CsvDirectory);
            // A header row, then one row that maps PMS room Room401 to floor "Floor 4" and room
            // name "Suite 4.01".
            File.WriteAllText(csv, "PmsRoom,Floor,Room\nRoom401,Floor 4,Suite 4.01\n");
            try
            {
                interfaceProcessor.GetGrmsFileInfo();
            }
            finally
            {
                // The file is deleted right after it is read, so the mapping used below must
                // already be held by the processor.
                File.Delete(csv);
            }

            Process(interfaceProcessor, manager, "GI|RN401|GNSmith|GFJohn|GLEN|GSN|");
            Process(interfaceProcessor, manager, "GI|RN402|GNJones|GFJane|GLEN|GSN|");
            var suite = EwsStore.EwsContainerItems.Single(c => c.Name == "Suite 4.01");
            Assert.Equal(new[] { "Floor 4\\Suite 4.01", "Floor 4" }, new[] { suite.AlternateId, EwsStore.EwsContainerItems.Single(c => c.Id == suite.Parent_Id).Name });
            // Room402 has no row in the CSV, so it keeps its default name and has no parent
            // container.
            Assert.Null(EwsStore.EwsContainerItems.Single(c => c.Name == "Room402").Parent_Id);
            Assert.Equal("John Smith", Room("Suite 4.01")["RoomGN"]);
        }
    }
}
