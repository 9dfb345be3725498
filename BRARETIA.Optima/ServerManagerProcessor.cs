namespace BRARETIA.Optima
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;

    using global::Mongoose.Common;
    using BRARETIA.FiasProtocol;

    /// <summary>
    /// Defines the properties and methods for interacting with GRMS
    /// based on the ES Suite interface protocol.
    /// </summary>
    public class ServerManagerProcessor : ServerManagerProcessorBase
    {
        /// <summary>
        /// Gets or sets the Optima VIP status description.
        /// </summary>
        /// <value>
        /// The string VIP status description.
        /// </value>
        [Required]
        [DefaultValue("Guest VIP Status")]
        public string GuestVipStatus { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerManagerProcessor"/> class.
        /// </summary>
        public ServerManagerProcessor()
            : base()
        {
            // Copied here as well as in Execute_Subclass because the configured value is only
            // applied after construction.
            base.GuestVipStatus = this.GuestVipStatus;
        }

        /// <summary>
        /// Executes the product specific interaction with GRMS.
        /// </summary>
        /// <returns>
        /// A collection of <see cref="Prompt"/> instances.
        /// </returns>
        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            // At this point the GuestVipStatus has been set to the value set via the GRMS interface, so make sure the base value is up to date.
            base.GuestVipStatus = this.GuestVipStatus;

            // Without a connection nothing further is attempted; the only result is the
            // cannot-connect prompt.
            if (!base.IsConnected)
            {
                return new List<Prompt>() { base.CreateCannotConnectPrompt() };
            }

            // Start the server if it is not already running.
            if (!base.DataAdapter.Server.IsRunning)
            {
                // The server is started only when it is not already running, so repeated
                // executions leave a running server alone.
                base.DataAdapter.StartServer();
            }

            // Make sure the server settings are correct.
            base.EnsureServerParameters();
            // Cancellation is checked after the settings step and before the extension flag is set
            // and booking messages are marked.
            base.CheckCancellationToken();

            // Set before booking messages are marked as processed.
            Fias.IsOptimaExtension = true;

            // Mark booking messages as processed.
            base.BookingMessageProcessed();

            // A successful run returns no prompts.
            return new List<Prompt>();
        }
    }
}
