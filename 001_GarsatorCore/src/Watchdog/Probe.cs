namespace Garsator.Core.Watchdog;

/// <summary>How a recovery probe across the tunnel went.</summary>
public enum ProbeResult
{
    /// <summary>No answer; recover.</summary>
    Failed,
    /// <summary>The probe succeeded; no recovery needed.</summary>
    Ok,
    /// <summary>The probe indicated a move; recover.</summary>
    Move,
}

/// <summary>Healthy, Recovering, or Stuck.</summary>
public enum WatchdogState { Healthy, Recovering, Stuck }
