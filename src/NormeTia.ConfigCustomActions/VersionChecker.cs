/*
 * Works out the next date an update check is due, counted from today's date at midnight, through
 * one lazily created shared instance. Never, or any value outside the enum's members, gives no
 * date.
 */
using System;

namespace NormeTiaCorp.Utils
{
  public enum UpdateCheckOptions
  {
    Never,
    Daily,
    Weekly,
    Monthly
  }

  public class VersionChecker
  {
    private static VersionChecker _Instance;

    private VersionChecker() { }

    public static VersionChecker Instance
    {
      get
      {
        if (_Instance == null)
        {
          _Instance = new VersionChecker();
        }
        return _Instance;
      }
    }

    public DateTime? GetNextScheduledDate(UpdateCheckOptions option)
    {
      switch (option)
      {
        case UpdateCheckOptions.Daily:
          return DateTime.Today.AddDays(1);
        case UpdateCheckOptions.Weekly:
          return DateTime.Today.AddDays(7);
        case UpdateCheckOptions.Monthly:
          // AddMonths keeps the day of the month and clamps it to the last day of a shorter next
          // month.
          return DateTime.Today.AddMonths(1);
        default:
          return null;
      }
    }
  }
}
