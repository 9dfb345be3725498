/*
 * Plain holder of a link status string and timestamp, persisted as JSON.
 */
namespace BRARETIA.FiasProtocol
{
	public class Connection
	{
		public string ConnectionStatus { get; set; }
		public string LastConnectionDateTime { get; set; }
		public Connection()
		{
		}
	}
}
