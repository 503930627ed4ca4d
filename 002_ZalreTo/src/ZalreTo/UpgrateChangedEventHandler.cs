namespace ZalreTo;

/// <summary>
/// The Delegate to use for handling event
/// </summary>
public delegate void UpgrateChangedEventHandler();
