/*
 * Portal dialog contract: Show opens it, SetStatus refreshes lines and join availability, and the
 * events report the user's choices.
 */
using System;
using System.Collections.Generic;

namespace WelleDex.Client.UI;

public interface IPortalView
{
	void Show(PortalRequest request);
	void SetStatus(IReadOnlyList<string> lines, bool canJoin);
	string Password { get; }
	event Action Cancelled;
	event Action JoinPressed;
	void Close();
}
