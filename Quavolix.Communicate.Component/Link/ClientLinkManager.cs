/*
 * Link manager that tags its events with the server identity "Client".
 */
namespace Quavolix.Communicate.Component.Link
{
	public class ClientLinkManager : BaseLinkManager
	{
		public override string ServerIdentity => "Client";
	}
}
