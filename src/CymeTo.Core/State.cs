namespace CymeTo.Core;

/// <summary>Shared intent for coordinating an active Core process with update preparation.</summary>
public enum UpdateServiceAction { Ready, Disconnect, Wait, Unknown }

/// <summary>Outcome of preparing for an update.</summary>
public enum UpdatePreparationResult { Ready, Cancelled, Wait, Unknown, Changed, DisconnectUnconfirmed }

/// <summary>Transport used by the native connection.</summary>
public enum NativeTransportMode { Legacy, PrivateCarrier }

/// <summary>Step of the integrated setup.</summary>
public enum InstallStage { Launch = 1, Privileges = 2, Ownership = 3, Package = 4, Driver = 5, StopService = 6, ProtectFolders = 7, CopyPayload = 8, InstalledDriver = 9, RegisterService = 10, StartService = 11, Readiness = 12, Shortcut = 13, Uninstall = 14 }

/// <summary>Action requested for a component.</summary>
public enum ComponentAction { None, Wait, Install, Update, Start }
