/*
 * Starts the data adapter's server if it is needed and checks its parameters, the cancellation
 * token and booking processing.
 */
#region using directives

using BRARETIA.FiasProtocol;
using System.Collections.Generic;
#endregion

namespace BRARETIA.PrologicFirst
{
    public class ServerManagerProcessor : ServerManagerProcessorBase
    {
        protected override IEnumerable<Mongoose.Common.Prompt> Execute_Subclass()
        {
            // Without a connection, it returns one cannot-connect prompt and skips all later
            // steps.
            if (!IsConnected)
                return new List<Mongoose.Common.Prompt>() { CreateCannotConnectPrompt() };

            // The start is skipped when the server is already running.
            if (!DataAdapter.Server.IsRunning)
                base.DataAdapter.StartServer();

            EnsureServerParameters();

            CheckCancellationToken();

            BookingMessageProcessed();

            return new List<Mongoose.Common.Prompt>();
        }
    }
}
