namespace RaldaVio.PrintCore;

/// <summary>Whether both DEVMODE buffers could be read for a drift comparison.</summary>
public enum DevmodeDriftStatus
{
    Ok,
    Unreadable
}
