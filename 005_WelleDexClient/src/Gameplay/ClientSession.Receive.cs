using WelleDex.Net;

namespace WelleDex.Client.Gameplay;

public partial class ClientSession
{
	/// <summary>Handles a notice as if it had arrived on the connection, through the same receive
	/// path: the GUI capture plays the module's GUI commands this way.</summary>
	public void Receive(NotifyMessage message) => Handle(new MessageReader(message.Write()));
}
