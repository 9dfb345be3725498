/*
 * Keeps a protocol link open until cancelled: it reconnects while the link is down, sends a
 * heartbeat unless a database swap is flagged, then reads incoming data, and on exit sends a
 * closing string if still connected.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Collections.Generic;

using Mongoose.Common;
using BRARETIA.FiasProtocol;

namespace BRARETIA.ElteVia
{
	public class InterfaceProcessor : InterfaceProcessorBase
	{
		[Required]
		[DefaultValue(5040)]
		public int PortNumber { get; set; }

		public InterfaceProcessor()
		{
			base.PortNumber = PortNumber;
		}

		protected override IEnumerable<Prompt> Execute_Subclass()
		{
			// Copied again here because configured property values are assigned after the
			// constructor runs.
			base.PortNumber = PortNumber;

			GetGrmsFileInfo();
			GetServerEndPoint();

			// Get the current connection information
			GetConnectionInfo();
			while (!IsCancellationRequested)
			{
				while (!Fias.ConnectionAlive)
				{
					Fias.ConnectionAlive = CreateConnection();
					// Checked inside the reconnect loop so a stop request isn't blocked by a dead
					// link.
					if (IsCancellationRequested) return TerminateLink();
					// Thread.Sleep takes milliseconds, so an interval of 10 waits 10000 ms.
					Thread.Sleep(PmsConnectionRetryInterval * 1000);
				}
				
				// Don't send LA during a database swap.
				if (!Fias.DatabaseSwapFlag)
					SendHeartbeat();

				ReadData();
			}
			return TerminateLink();
		}

		private IEnumerable<Prompt> TerminateLink()
		{
			if (Fias.ConnectionAlive) SendRequestedData(Fias.LeString(DateTime.Now));

			// Update last connection information
			UpdateLastConnectionInfo();
			return new List<Prompt>();
		}
	}
}
