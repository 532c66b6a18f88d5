/*
 * Runs one incident log session from start to stop: trace configuration is registered, then one
 * entry is written at each level, one of them formatted, and a two-level exception chain from
 * nested throws is logged.
 */
namespace Example
{
  using System;
  using System.Diagnostics;

  using Logging;

  public static class Program
  {
    public static void Main()
    {
      // .NET reads <system.diagnostics> from App.config only after this call.
      TraceConfiguration.Register();

      IncidentLog.Start("Example run");
      IncidentLog.AddVerbose("Example", "Verbose entry");
      IncidentLog.AddInfo("Example", "Started with {0} entries to add", 4);
      IncidentLog.AddWarning("Example", "Warning entry");
      IncidentLog.AddError("Example", "Error entry");
      try
      {
        try
        {
          throw new InvalidOperationException("Inner failure");
        }
        catch (Exception lInner)
        {
          // Passing the caught exception as the inner one hands AddException a chain of two
          // exceptions.
          throw new ApplicationException("Outer failure", lInner);
        }
      }
      catch (Exception lException)
      {
        IncidentLog.AddException("Example", lException);
      }
      IncidentLog.Stop();
    }
  }
}
