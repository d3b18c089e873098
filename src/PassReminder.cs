namespace StarLink;

/// <summary>
/// Schedules the reminder for the one viewing worth going out for. This build raises
/// no notification of its own; the in-app alert on the first page covers it.
/// </summary>
public class PassReminder
{
    /// <summary>
    /// Empty: scheduling does nothing, and MainPage's in-app alert gives the reminder.
    /// </summary>
    public void Schedule(DateTime whenUtc, string title, string body)
    {
    }

    public void Cancel()
    {
    }
}
