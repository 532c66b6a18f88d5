/*
 * Checks what IncidentLog writes to the trace listeners: banners and an optional header, one line
 * per level, invariant-culture formatting, exception chains and filtering by the LogLevel switch.
 * Every test captures output through Log and counts its non-empty lines; an empty run gives three
 * lines, which are the begin banner, the Stopping entry and the end banner.
 */
namespace Logging.Tests
{
  using System;
  using System.Diagnostics;
  using System.Globalization;
  using System.IO;

  using Xunit;

  // IncidentLog is static, so all its tests stay in this one class, which xunit runs one test at a time.
  public class IncidentLogTests
  {
    /// <summary>
    /// Matches an entry's leading time and pipe, with an optional seven-digit fraction, so both
    /// 12:30:05| and 12:30:05.1234567| pass.
    /// </summary>
    private const string Time = @"^\d\d:\d\d:\d\d(\.\d{7})?\|";

    // A ConsoleTraceListener made while Console.Out is a StringWriter keeps writing there after
    // Trace.Close, whose Close does nothing to it; Stop joins the processor, so the text is complete.
    private static string[] Log(Action theAdds, string? theHeader = null)
    {
      TextWriter lConsole = Console.Out;
      StringWriter lWriter = new StringWriter();
      Console.SetOut(lWriter);
      ConsoleTraceListener lListener = new ConsoleTraceListener();
      // The real console is restored right after the listener is made, so only the listener writes
      // into the capture.
      Console.SetOut(lConsole);
      Trace.Listeners.Add(lListener);
      try
      {
        IncidentLog.Start(theHeader);
        theAdds();
        IncidentLog.Stop();
      }
      finally
      {
        // Removing the listener in finally keeps a failing run from leaving it attached to later
        // tests.
        Trace.Listeners.Remove(lListener);
      }
      // Carriage returns are dropped and empty pieces removed, so either line ending gives the
      // same array and the trailing newline adds no element.
      return lWriter.ToString().Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void StartAndStopWriteBannersHeaderAndStoppingEntry()
    {
      string[] lLines = Log(() => { }, "Header line");

      Assert.Equal(4, lLines.Length);
      Assert.EndsWith("INCIDENT LOG BEGIN =============================================", lLines[0]);
      Assert.Equal("Header line", lLines[1]);
      Assert.Matches(Time + @"INFO\|Logging\.IncidentLog\|Stopping Incident Log \.\.\.$", lLines[2]);
      Assert.EndsWith("INCIDENT LOG END =============================================", lLines[3]);
      // Stop when nothing runs queues no Stopping entry for the next run.
      IncidentLog.Stop();
      Assert.Equal(3, Log(() => { }).Length);
    }

    [Fact]
    public void NullOrEmptyHeaderWritesNoHeaderLine()
    {
      Assert.Equal(3, Log(() => { }, null).Length);
      Assert.Equal(3, Log(() => { }, "").Length);
    }

    [Fact]
    public void StartWhileRunningStopsTheOldRunFirst()
    {
      string[] lLines = Log(() => IncidentLog.Start("Second"), "First");

      // Eight lines are two full runs of four: the inner Start closes First with its Stopping
      // entry and end banner, and Stop closes Second.
      Assert.Equal(8, lLines.Length);
      Assert.Equal("First", lLines[1]);
      Assert.Contains("Stopping Incident Log", lLines[2]);
      Assert.Contains("INCIDENT LOG END", lLines[3]);
      Assert.Contains("INCIDENT LOG BEGIN", lLines[4]);
      Assert.Equal("Second", lLines[5]);
    }

    [Fact]
    public void EachLevelWritesOneLineWithItsAbbreviation()
    {
      string[] lLines = Log(() =>
      {
        IncidentLog.AddVerbose(42, "verbose");
        IncidentLog.AddInfo(42, "info");
        IncidentLog.AddWarning(42, "warning");
        IncidentLog.AddError(42, "error");
      });

      // Index 0 is the begin banner; the int source 42 appears as its text.
      Assert.Matches(Time + @"VERB\|42\|verbose$", lLines[1]);
      Assert.Matches(Time + @"INFO\|42\|info$", lLines[2]);
      Assert.Matches(Time + @"WARN\|42\|warning$", lLines[3]);
      Assert.Matches(Time + @"ERRO\|42\|error$", lLines[4]);
    }

    [Fact]
    public void FormattedEntriesUseTheInvariantCulture()
    {
      CultureInfo lCulture = CultureInfo.CurrentCulture;
      // German culture would print 1.5 as 1,5, so the expected dots show the invariant culture is
      // used.
      CultureInfo.CurrentCulture = new CultureInfo("de-DE");
      string[] lLines;
      try
      {
        lLines = Log(() =>
        {
          IncidentLog.AddVerbose("Source", "{0} v", 1.5);
          IncidentLog.AddInfo("Source", "{0} i", 2.5);
          IncidentLog.AddWarning("Source", "{0} w", 3.5);
          IncidentLog.AddError("Source", "{0} e", 4.5);
        });
      }
      finally
      {
        CultureInfo.CurrentCulture = lCulture;
      }

      Assert.EndsWith("|VERB|Source|1.5 v", lLines[1]);
      Assert.EndsWith("|INFO|Source|2.5 i", lLines[2]);
      Assert.EndsWith("|WARN|Source|3.5 w", lLines[3]);
      Assert.EndsWith("|ERRO|Source|4.5 e", lLines[4]);
    }

    [Fact]
    public void AddExceptionWritesTheChainOutermostFirst()
    {
      Exception? lException = null;
      try
      {
        throw new ApplicationException("Outer", new InvalidOperationException("Inner"));
      }
      catch (Exception lThrown)
      {
        lException = lThrown;
      }

      string[] lLines = Log(() => IncidentLog.AddException("Source", lException));

      Assert.Matches(Time + @"ERRO\|Source\|Outer$", lLines[1]);
      Assert.Equal("EXCEPTION: System.ApplicationException", lLines[2]);
      Assert.StartsWith("   at ", lLines[3]);
      // The inner exception is created but never thrown, so it has no stack trace and the Stopping
      // entry follows its EXCEPTION line at index 6.
      Assert.Matches(Time + @"ERRO\|Source\|Inner$", lLines[4]);
      Assert.Equal("EXCEPTION: System.InvalidOperationException", lLines[5]);
      Assert.Contains("Stopping Incident Log", lLines[6]);
    }

    [Fact]
    public void AddExceptionOfNullWritesNothing()
    {
      Assert.Equal(3, Log(() => IncidentLog.AddException("Source", null!)).Length);
    }

    [Fact]
    public void LogLevelWarningDropsVerboseAndInfoButNotTheHeader()
    {
      // Sets the switch the way App.config does, through the event that configuration handles.
      Switch.Initializing += ToWarning;
      // Trace.Refresh makes switches initialize again, so ToWarning sets LogLevel before the run.
      Trace.Refresh();
      string[] lLines;
      try
      {
        lLines = Log(() =>
        {
          IncidentLog.AddVerbose("Source", "verbose");
          IncidentLog.AddInfo("Source", "info");
          IncidentLog.AddWarning("Source", "warning");
          IncidentLog.AddError("Source", "error");
        }, "Header");
      }
      finally
      {
        Switch.Initializing -= ToWarning;
        Trace.Refresh();
      }

      // Five lines, not six: the Stopping entry is INFO, so Warning drops it too, leaving begin
      // banner, header, warning, error and end banner.
      Assert.Equal(5, lLines.Length);
      Assert.Equal("Header", lLines[1]);
      Assert.EndsWith("|WARN|Source|warning", lLines[2]);
      Assert.EndsWith("|ERRO|Source|error", lLines[3]);
    }

    private static void ToWarning(object? theSender, InitializingSwitchEventArgs theArgs)
    {
      // Any other switch initializing during the refresh keeps its value.
      if (theArgs.Switch.DisplayName == "LogLevel")
      {
        theArgs.Switch.Value = "Warning";
      }
    }
  }
}
