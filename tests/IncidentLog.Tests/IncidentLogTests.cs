namespace Logging.Tests
{
  using System;
  using System.Diagnostics;
  using System.Globalization;
  using System.IO;
  using System.Linq;

  using Xunit;

  // IncidentLog is static, so all its tests stay in this one class, which xunit runs one test at a time.
  public class IncidentLogTests
  {
    private const string Entry = @"^\d\d:\d\d:\d\d(\.\d{7})?\|";

    /// <summary>
    /// Runs theJob with a ConsoleTraceListener writing to a StringWriter (its Close does nothing, so
    /// it outlives Trace.Close) and returns the written lines.
    /// </summary>
    private static string[] Capture(Action theJob)
    {
      TextWriter
          lConsole = Console.Out;
      StringWriter
          lWriter = new StringWriter();
      Console.SetOut(lWriter);
      ConsoleTraceListener
          lListener = new ConsoleTraceListener();
      Console.SetOut(lConsole);

      Trace.Listeners.Add(lListener);
      try
      {
        theJob();
      }
      finally
      {
        Trace.Listeners.Remove(lListener);
      }
      return lWriter.ToString().Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void StartAndStopWriteBannersHeaderAndStoppingEntry()
    {
      string[]
          lLines = Capture(() => { IncidentLog.Start("Header line"); IncidentLog.Stop(); });

      Assert.Equal(4, lLines.Length);
      Assert.EndsWith("INCIDENT LOG BEGIN =============================================", lLines[0]);
      Assert.Equal("Header line", lLines[1]);
      Assert.Matches(Entry + @"INFO\|Logging\.IncidentLog\|Stopping Incident Log \.\.\.$", lLines[2]);
      Assert.EndsWith("INCIDENT LOG END =============================================", lLines[3]);

      Assert.Empty(Capture(IncidentLog.Stop));
    }

    [Fact]
    public void NullOrEmptyHeaderWritesNoHeaderLine()
    {
      foreach (string? lHeader in new[] { null, "" })
      {
        string[]
            lLines = Capture(() => { IncidentLog.Start(lHeader); IncidentLog.Stop(); });

        Assert.Equal(3, lLines.Length);
        Assert.Contains("Stopping Incident Log", lLines[1]);
      }
    }

    [Fact]
    public void StartWhileRunningStopsTheOldRunFirst()
    {
      string[]
          lLines = Capture(() => { IncidentLog.Start("First"); IncidentLog.Start("Second"); IncidentLog.Stop(); });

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
      string[]
          lLines = Capture(() =>
          {
            IncidentLog.Start();
            IncidentLog.AddVerbose(42, "verbose");
            IncidentLog.AddInfo(42, "info");
            IncidentLog.AddWarning(42, "warning");
            IncidentLog.AddError(42, "error");
            IncidentLog.Stop();
          });

      Assert.Matches(Entry + @"VERB\|42\|verbose$", lLines[1]);
      Assert.Matches(Entry + @"INFO\|42\|info$", lLines[2]);
      Assert.Matches(Entry + @"WARN\|42\|warning$", lLines[3]);
      Assert.Matches(Entry + @"ERRO\|42\|error$", lLines[4]);
    }

    [Fact]
    public void FormattedEntriesUseTheInvariantCulture()
    {
      CultureInfo
          lCulture = CultureInfo.CurrentCulture;
      CultureInfo.CurrentCulture = new CultureInfo("de-DE");
      string[] lLines;
      try
      {
        lLines = Capture(() =>
        {
          IncidentLog.Start();
          IncidentLog.AddVerbose("Source", "{0} v", 1.5);
          IncidentLog.AddInfo("Source", "{0} i", 2.5);
          IncidentLog.AddWarning("Source", "{0} w", 3.5);
          IncidentLog.AddError("Source", "{0} e", 4.5);
          IncidentLog.Stop();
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
      Exception
          lException;
      try
      {
        throw new ApplicationException("Outer", new InvalidOperationException("Inner"));
      }
      catch (Exception lThrown)
      {
        lException = lThrown;
      }

      string[]
          lLines = Capture(() => { IncidentLog.Start(); IncidentLog.AddException("Source", lException); IncidentLog.Stop(); });

      Assert.Matches(Entry + @"ERRO\|Source\|Outer$", lLines[1]);
      Assert.Equal("EXCEPTION: System.ApplicationException", lLines[2]);
      Assert.StartsWith("   at ", lLines[3]);
      Assert.Matches(Entry + @"ERRO\|Source\|Inner$", lLines[4]);
      Assert.Equal("EXCEPTION: System.InvalidOperationException", lLines[5]);
      Assert.Contains("Stopping Incident Log", lLines[6]);
    }

    [Fact]
    public void AddExceptionOfNullWritesNothing()
    {
      string[]
          lLines = Capture(() => { IncidentLog.Start(); IncidentLog.AddException("Source", null!); IncidentLog.Stop(); });

      Assert.Equal(3, lLines.Length);
    }

    [Fact]
    public void LogLevelWarningDropsVerboseAndInfoButNotTheHeader()
    {
      Switch.Initializing += ToWarning;
      Trace.Refresh();
      string[] lLines;
      try
      {
        lLines = Capture(() =>
        {
          IncidentLog.Start("Header");
          IncidentLog.AddVerbose("Source", "verbose");
          IncidentLog.AddInfo("Source", "info");
          IncidentLog.AddWarning("Source", "warning");
          IncidentLog.AddError("Source", "error");
          IncidentLog.Stop();
        });
      }
      finally
      {
        Switch.Initializing -= ToWarning;
        Trace.Refresh();
      }

      Assert.Equal(5, lLines.Length);
      Assert.Equal("Header", lLines[1]);
      Assert.EndsWith("|WARN|Source|warning", lLines[2]);
      Assert.EndsWith("|ERRO|Source|error", lLines[3]);
    }

    private static void ToWarning(object? theSender, InitializingSwitchEventArgs theArgs)
    {
      if (theArgs.Switch.DisplayName == "LogLevel")
      {
        theArgs.Switch.Value = "Warning";
      }
    }
  }
}
