/*
 * Runs one server-manager pass. When disconnected it returns a single cannot-connect prompt.
 * Otherwise it starts the data adapter's server if stopped, applies server parameters, checks
 * cancellation and processes booking messages.
 */
using System.Collections.Generic;
using BRARETIA.FiasProtocol;
using Mongoose.Common;

namespace BRARETIA.OnQ
{
    public class ServerManagerProcessor : ServerManagerProcessorBase
    {
        protected override IEnumerable<Prompt> Execute_Subclass()
        {
            if (IsConnected == false)
            {
                return new List<Prompt>() {CreateCannotConnectPrompt()};
            }

            if (DataAdapter.Server.IsRunning == false)
            {
                DataAdapter.StartServer();
            }

            EnsureServerParameters();

            CheckCancellationToken();

            BookingMessageProcessed();

            return new List<Prompt>();
        }
    }
}
