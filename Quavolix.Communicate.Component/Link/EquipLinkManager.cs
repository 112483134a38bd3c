namespace Quavolix.Communicate.Component.Link
{
	/// <summary>
	/// Link manager that tags its events with the server identity "Equip".
	/// </summary>
	public class EquipLinkManager : BaseLinkManager
	{
		public override string ServerIdentity => "Equip";
	}
}
