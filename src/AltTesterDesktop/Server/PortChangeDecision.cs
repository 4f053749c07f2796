/*
 * Names the five possible results of checking a requested server port change.
 */
using System.Net.Sockets;

namespace AltTesterDesktop.Server
{
public enum PortChangeDecision
{
	NoRunningServer,
	InvalidPort,
	SamePort,
	PortInUse,
	Ready
}
}
