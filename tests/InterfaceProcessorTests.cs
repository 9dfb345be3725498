/*
 * Tests the interface processors' receiving side over a real loopback link, then their cache and
 * booking parsing directly. Each link test opens a Pms, sends STX/ETX-framed FIAS records and
 * polls until the processor's cache, or the bytes it sent back, reach the expected state. The
 * first theory repeats one check for four processor types. The last two tests skip the socket:
 * they call AddBookingInCache and the Booking constructor directly.
 */
using System;
using System.Linq;
using BRARETIA.FiasProtocol;
using Xunit;
using static BRARETIA.Tests.Harness;

namespace BRARETIA.Tests
{
    public class InterfaceProcessorTests
    {
        [Theory]
        [InlineData(typeof(ElteVia.InterfaceProcessor))]
        [InlineData(typeof(PrologicFirst.InterfaceProcessor))]
        [InlineData(typeof(OnQ.InterfaceProcessor))]
        [InlineData(typeof(Optima.InterfaceProcessor))]
        public void BookingReceivedOverTcpEndsInCache(Type type)
        {
            using (var pms = new Pms())
            {
                var processor = pms.Connect(type);
                // Each field is a two-letter code followed by its value: RN room, GN last name, GF
                // first name, GL language, GD departure, GV VIP status; the assert below maps them
                // onto Booking's properties.
                pms.Send(Stx + "GI|RN101|G#1001|GNSmith|GFJohn|GLEN|GD261231|GSN|GV3|" + Etx);

                WaitUntil(() => processor.BookingsInCache() == 1);
                var booking = Bookings(processor).Single();
                Assert.Equal(new[] { "GI", "101", "John", "Smith", "EN", "261231", "3" },
                    new[] { booking.BookingType, booking.RoomNumber, booking.GuestFirstName, booking.GuestLastName, booking.GuestLanguage, booking.GuestDepartureDateTime, booking.GuestVipStatus });
            }
        }

        [Fact]
        public void RecordsAreJoinedAcrossReadsAndSplitWithinOne()
        {
            using (var pms = new Pms())
            {
                var processor = pms.Connect(typeof(ElteVia.InterfaceProcessor));
                // The first send stops in the middle of a record, and the one-second pause makes
                // it arrive as its own read, so the processor must hold the partial text until the
                // rest comes.
                pms.Send(Stx + "GI|RN201|G#1|GNSmith|");
                System.Threading.Thread.Sleep(1000);
                // Finishes the first record, then sends a full GC record and an XX record in the
                // same write; only two bookings are expected, so the XX record adds none.
                pms.Send("GFJohn|" + Etx + Stx + "GC|RN202|G#2|GNJones|" + Etx + Stx + "XX|" + Etx);

                WaitUntil(() => processor.BookingsInCache() == 2);
                var bookings = Bookings(processor);
                // The GC record has no GF field, so its first name is empty, which gives the
                // double space in "GC 202  Jones".
                Assert.Equal(new[] { "GI 201 John Smith", "GC 202  Jones" },
                    bookings.Select(b => $"{b.BookingType} {b.RoomNumber} {b.GuestFirstName} {b.GuestLastName}"));
            }
        }

        [Fact]
        public void LinkStartIsAnsweredWithLinkRecordsAndResync()
        {
            using (var pms = new Pms())
            {
                pms.Connect(typeof(ElteVia.InterfaceProcessor));
                pms.Send(Stx + "LS|DA261224|TI120000|" + Etx);

                // With no room count known yet, the resync is asked for twice.
                WaitUntil(() => pms.Received().Split(Etx[0]).Length == 8);
                // Splitting on ETX gives seven replies plus an empty piece after the last ETX, so
                // a length of 8 means seven complete records. LR replies are cut to seven
                // characters to keep the record type they name, for example "LR|RIGI".
                Assert.Equal(new[] { "LD", "LR|RIGI", "LR|RIGC", "LR|RIGO", "LA", "DR", "DR", "" },
                    pms.Received().Split(Etx[0]).Select(r => r.TrimStart(Stx[0])).Select(r => r.StartsWith("LR") ? r.Substring(0, 7) : r.Substring(0, Math.Min(2, r.Length))));
            }
        }

        [Fact]
        public void HeartbeatWaitsForItsInterval()
        {
            using (var pms = new Pms())
            {
                var processor = pms.Connect(typeof(ElteVia.InterfaceProcessor));
                pms.Send(Stx + "GI|RN101|" + Etx);
                WaitUntil(() => processor.BookingsInCache() == 1);
                // With the default heartbeat interval nothing has been sent back by the time the
                // booking is cached.
                Assert.Equal("", pms.Received());
            }

            using (var pms = new Pms())
            {
                // HeartbeatMins is set to 0 before the processor thread starts, and the test then
                // expects an LA record without sending anything.
                pms.Connect(typeof(ElteVia.InterfaceProcessor), p => p.HeartbeatMins = 0);
                WaitUntil(() => pms.Received().StartsWith(Stx + "LA|DA"));
            }
        }

        [Fact]
        public void ConnectionStatusIsSavedUpOnDataAndDownOnStop()
        {
            InterfaceProcessorBase processor;
            using (var pms = new Pms())
            {
                processor = pms.Connect(typeof(ElteVia.InterfaceProcessor));
                // Stays null until the link has carried data; the LA record below sets it to "0",
                // and stopping through Dispose sets it to "1".
                Assert.Null(Value(processor, "ConnectionStatus"));
                pms.Send(Stx + "LA|DA261224|TI120000|" + Etx);
                WaitUntil(() => Value(processor, "ConnectionStatus") != null);
                Assert.Contains("\"ConnectionStatus\":\"0\"", Value(processor, "ConnectionStatus"));
            }
            Assert.Contains("\"ConnectionStatus\":\"1\"", Value(processor, "ConnectionStatus"));
        }

        [Fact]
        public void StopSendsLinkEndAndClosesTheConnection()
        {
            using (var pms = new Pms())
            {
                pms.Connect(typeof(ElteVia.InterfaceProcessor));
                pms.Stop();
                WaitUntil(() => pms.Received().StartsWith(Stx + "LE|DA"));
                // After the LE record, a read of 0 bytes shows that the processor has closed its
                // side of the connection.
                Assert.Equal(0, pms.Read());
            }
        }

        [Fact]
        public void CachedBookingsExpire()
        {
            // No link is opened; the cache is used directly.
            var processor = Create<ElteVia.InterfaceProcessor>();
            processor.AddBookingInCache(Stx + "GI|RN101|", Fias.GuestCheckIn);
            Assert.Equal(1, processor.BookingsInCache());

            // With an expiry of zero the newly added 102 booking is expected not to be kept, while
            // the 101 booking added under the default expiry remains.
            processor.CacheMessageExpiryDurationMinutes = 0;
            processor.AddBookingInCache(Stx + "GI|RN102|", Fias.GuestCheckIn);
            Assert.Equal("101", Bookings(processor).Single().RoomNumber);
        }

        [Fact]
        public void BookingFieldsAreFoundByTheirCodes()
        {
            // The first GN field wins, an empty GF gives "", a missing GL gives null, and the
            // shared flag is true for "Y" but false for lowercase "y".
            var booking = new Booking(Stx + "GI|RN101|GSY|GNSmith|GNJones|GF|", Fias.GuestCheckIn);
            Assert.Equal("Smith", booking.GuestLastName);
            Assert.Equal("", booking.GuestFirstName);
            Assert.Null(booking.GuestLanguage);
            Assert.True(booking.SharedFlag);
            Assert.False(new Booking(Stx + "GI|RN101|GSy|", Fias.GuestCheckIn).SharedFlag);
        }
    }
}
