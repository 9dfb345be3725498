/*
 * Runs one integration's link on a configurable port, with a default of 36002. It first loads
 * file, endpoint and connection settings, then loops until cancellation. Each pass reconnects as
 * needed, sends a heartbeat unless a database swap is flagged, and reads incoming data. On exit it
 * records the last connection info and yields no prompts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using BRARETIA.FiasProtocol;
using Mongoose.Common;
using SxL.Common;
using System.Threading;

namespace BRARETIA.OnQ
{
    public class InterfaceProcessor : InterfaceProcessorBase
    {
        /// <summary>
        /// Per particular integration addtion
        /// </summary>
        [Required]
        [DefaultValue(36002)]
        public int PortNumber { get; set; }

        public InterfaceProcessor()
        {
            base.PortNumber = PortNumber;
        }

        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            //Per particular integration addtion
            base.PortNumber = PortNumber;

            base.GetGrmsFileInfo();
            base.GetServerEndPoint();
            base.GetConnectionInfo();
            while (IsCancellationRequested == false)
            {
                // Cancellation is checked after each connection attempt, so shutdown can leave
                // without ever getting a link.
                while (Fias.ConnectionAlive == false)
                {
                    Fias.ConnectionAlive = base.CreateConnection();

                    if (base.IsCancellationRequested)
                    {
                        return TerminateLink();
                    }
                    // The interval is in seconds: a value of 30 sleeps 30000 ms before the
                    // connection state is checked again.
                    Thread.Sleep(base.PmsConnectionRetryInterval * 1000);
                }

                // While the swap flag is set only heartbeats stop; reading goes on.
                if (!Fias.DatabaseSwapFlag)
                {
                    base.SendHeartbeat();
                }

                base.ReadData();
            }
            return TerminateLink();
        }

        IEnumerable<Prompt> TerminateLink()
        {
            // The closing message is sent only over a live connection.
            if (Fias.ConnectionAlive == true)
            {
                base.SendRequestedData(Fias.LeString(DateTime.Now));
            }

            base.UpdateLastConnectionInfo();

            return new List<Prompt>();
        }
    }
}
