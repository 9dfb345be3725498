namespace BRARETIA.Optima
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Threading;

    using Mongoose.Common;
    using BRARETIA.FiasProtocol;

    /// <summary>
    /// Defines the properties and methods for interacting with GRMS
    /// based on the FIAS interface protocol.
    /// </summary>
    public class InterfaceProcessor : InterfaceProcessorBase
    {
        /// <summary>
        /// Gets or sets the GRMS port number.
        /// </summary>
        /// <value>
        /// The integer port number.
        /// </value>
        [Required]
        [DefaultValue(7889)]
        public int PortNumber { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InterfaceProcessor"/> class.
        /// </summary>
        public InterfaceProcessor()
            : base()
        {
            // The constructor copies the property before any configured value is applied, so the
            // base sees only what the property holds after construction; Execute_Subclass copies
            // it again once the interface has set it.
            base.PortNumber = this.PortNumber;
        }

        /// <summary>
        /// Executes the product specific interaction with GRMS.
        /// </summary>
        /// <returns>
        /// A collection of <see cref="Prompt"/> instances.
        /// </returns>
        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            // At this point the PortNumber has been set to the value set via the GRMS interface, so make sure the base value is up to date.
            base.PortNumber = this.PortNumber;

            // Get the GRMS file information.
            base.GetGrmsFileInfo();

            // Establish the server endpoint.
            base.GetServerEndPoint();

            // Get the connection information.
            base.GetConnectionInfo();

            // While GRMS remains online attempt to connect to the PMS.
            while (!base.IsCancellationRequested)
            {
                // Create a new PMS connection if needed.
                while (!Fias.ConnectionAlive)
                {
                    // Each failed attempt leaves ConnectionAlive false, so this loop keeps
                    // retrying until a connection succeeds or cancellation is requested.
                    Fias.ConnectionAlive = base.CreateConnection();
                    // Cancellation is checked straight after each attempt so shutdown is not held
                    // up by the retry delay below.
                    if (base.IsCancellationRequested) return this.TerminateLink();

                    // Add delay after each attempt to connect to the PMS.
                    Thread.Sleep(base.PmsConnectionRetryInterval * 1000);
                }

                // The Fias.DatabaseSwapFlag indicates when a database swap is taking place.
                // So don't send the heartbeat until the swap is complete.
                if (!Fias.DatabaseSwapFlag)
                {
                    // Send the heartbeat events and ensure the connection remains alive.
                    base.SendHeartbeat();
                }

                // Read and process all incoming events.
                base.ReadData();
            }

            // Gracefully tell the PMS the link has been terminated and cleanup any outstanding processing.
            return this.TerminateLink();
        }

        /// <summary>
        /// Terminates the communications link to the required device.
        /// </summary>
        /// <returns>
        /// A collection of <see cref="Prompt"/> instances.
        /// </returns>
        private IEnumerable<Prompt> TerminateLink()
        {
            // The offline link record is only sent while the connection is alive; the last
            // connection info is updated either way.
            if (Fias.ConnectionAlive)
            {
                // Send the link record indicating GRMS is now offline.
                base.SendRequestedData(Fias.LeString(DateTime.Now));
            }

            // Update the last connected information.
            base.UpdateLastConnectionInfo();

            // Termination always yields an empty prompt collection, whether it ran on cancellation
            // during retries or after the main loop.
            return new List<Prompt>();
        }
    }
}
