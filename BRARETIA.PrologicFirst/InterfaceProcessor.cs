/*
 * Runs a connection loop until cancellation is requested. It loads file info, the server endpoint
 * and connection info, then keeps retrying the connection until it is alive. While connected, it
 * sends a heartbeat unless the database swap flag is set, and then reads data. On exit it closes
 * the link.
 */
#region using directives

using BRARETIA.FiasProtocol;
using System;
using System.Collections.Generic;
#endregion

namespace BRARETIA.PrologicFirst
{
    public class InterfaceProcessor : InterfaceProcessorBase
    {
        #region Subclass Properities and Methods

        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DefaultValue(5050)]
        public int PortNumber { get; set; }

        #endregion

        #region Constructors

        public InterfaceProcessor()
            : base()
        {
            base.PortNumber = this.PortNumber;
        }

        #endregion

        #region Overriden Methods

        protected override IEnumerable<Mongoose.Common.Prompt> Execute_Subclass()
        {
            // Copied again here because the property may be assigned after the constructor has
            // run.
            base.PortNumber = this.PortNumber;

            GetGrmsFileInfo();

            GetServerEndPoint();

            GetConnectionInfo();

            while (!IsCancellationRequested)
            {
                while (!Fias.ConnectionAlive)
                {
                    Fias.ConnectionAlive = CreateConnection();
                    // Cancellation is checked after each attempt and before the sleep, so a
                    // cancelled run exits without waiting.
                    if (IsCancellationRequested)
                        return TerminateLink();

                    // The interval is in seconds, so a value of 30 sleeps 30000 ms.
                    System.Threading.Thread.Sleep(base.PmsConnectionRetryInterval * 1000);
                }

                if (!Fias.DatabaseSwapFlag)
                    SendHeartbeat();

                ReadData();
            }

            return TerminateLink();
        }

        #endregion

        #region Local Methods

        /// <summary>
        /// Sends a final time-stamped message only if still connected, records last connection info
        /// and returns an empty prompt list.
        /// </summary>
        private IEnumerable<Mongoose.Common.Prompt> TerminateLink()
        {
            if (Fias.ConnectionAlive)
                SendRequestedData(Fias.LeString(DateTime.Now));

            UpdateLastConnectionInfo();

            return new List<Mongoose.Common.Prompt>();
        }

        #endregion
    }
}
