namespace Garsator.Core.Updates;

/// <summary>Where an update check/install currently stands.</summary>
public enum UpdateStatus { Idle, Checking, Current, Available, Installing, Failed }
