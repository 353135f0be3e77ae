/*
 * Helpers for checking and combining severities.
 */
namespace JalvaRel.Reporting
{
  using System;

  public static class SeverityTools
  {
    #region Public functions

    public static bool IsOK(this Severity severity)
    {
      switch (severity)
      {
        case Severity.Normal:
        case Severity.Info:
          return true;
      }

      return false;
    }

    /// <summary>
    /// Takes the larger value and raises anything below zero to Normal: Max(Info, Info) gives -255,
    /// clamped to 0.
    /// </summary>
    public static Severity Max(this Severity x, Severity y)
    {
      int i = Math.Max((int)x, (int)y);
      return (Severity)Math.Max(i, 0);
    }

    #endregion
  }
}
