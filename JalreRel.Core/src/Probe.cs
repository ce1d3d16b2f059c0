/*
 * Defines the probe outcome values: port listening state, token access result, the stage where a
 * connection check stopped, and the watchdog action.
 */
using System.Net.Security;
using System.Net.Sockets;

namespace JalreRel.Core;

public enum PortListen { Open, Closed, Unknown }

public enum TokenAccess { Readable, Missing, Denied, Error }

public enum ProbeStage { Ok, Tcp, Tls, Http }

public enum WatchdogAction { Healthy, WaitBoot, RepairNeeded, Unhealthy }
