/*
 * Returns a cannot-connect prompt if unconfigured; otherwise starts the server when needed, then
 * processes booking messages.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

using Mongoose.Common;
using BRARETIA.FiasProtocol;

namespace BRARETIA.ElteVia
{
	public class ServerManagerProcessor : ServerManagerProcessorBase
	{
		protected override IEnumerable<Prompt> Execute_Subclass()
		{
			// Make sure the connection has been configured
			if (!IsConnected)
			{
				return new List<Prompt> { CreateCannotConnectPrompt() };
			}

			// Starting is skipped when the server already runs.
			if (!DataAdapter.Server.IsRunning) DataAdapter.StartServer();

			EnsureServerParameters();

			CheckCancellationToken();

			// Process booking messages
			BookingMessageProcessed();
			return new List<Prompt>();
		}
	}
}
