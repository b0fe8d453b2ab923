namespace CymeTo.Core;

/// <summary> User-provided application routing settings. </summary>
public enum ApplicationRoutingMode { BypassSelected, OnlySelected, All }

/// <summary> Coarse connection state. </summary>
public enum ConnectionPhase
{ Unavailable, Disconnected, Preparing, Connecting, Verifying, Connected, Disconnecting, Failed }

/// <summary> Stage of launching the core process. </summary>
public enum CoreLaunchStage { Unknown, NativeProbe, ConfigurationPreflight, Tunnel }

/// <summary> Main-window action chosen when the user tries to close CymeTo. </summary>
public enum DesktopCloseAction { Exit, HideToTray, Minimize }

/// <summary> Action to apply after a connection has failed. </summary>
public enum FailedConnectionAction { LeaveUnchanged, PreservePrevious, Stop }
