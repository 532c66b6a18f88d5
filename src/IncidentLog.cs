/*
 * Collects log entries from any thread into a shared queue and writes them to
 * System.Diagnostics.Trace from one background thread. The public Add methods format text with the
 * invariant culture, filter it through the "LogLevel" TraceSwitch, stamp it, enqueue it under a
 * lock and signal an AutoResetEvent. Entries added before Start stay queued and are written once
 * the processor runs. Stop marks the state stopped, wakes the processor and joins it, so the queue
 * is drained and an end banner written before Trace is closed.
 */
namespace Logging
{
  using System;
  using System.Diagnostics;

  using System.Collections.Generic;
  using System.Globalization;
  using System.Text;
  using System.Threading;
  public static class IncidentLog
  {
    public static void AddVerbose(object theSource, string theFormattedDescription, params object[] theParameters)
    {
      AddEntry(theSource, TraceLevel.Verbose, string.Format(CultureInfo.InvariantCulture,
                                                           theFormattedDescription, theParameters));
    }

    public static void AddVerbose(object theSource, string theDescription)
    {
      AddEntry(theSource, TraceLevel.Verbose, theDescription);
    }

    public static void AddInfo(object theSource, string theFormattedDescription, params object[] theParameters)
    {
      AddEntry(theSource, TraceLevel.Info, string.Format(CultureInfo.InvariantCulture,
                                                        theFormattedDescription, theParameters));
    }

    public static void AddInfo(object theSource, string theDescription)
    {
      AddEntry(theSource, TraceLevel.Info, theDescription);
    }

    public static void AddWarning(object theSource, string theFormattedDescription, params object[] theParameters)
    {
      AddEntry(theSource, TraceLevel.Warning, string.Format(CultureInfo.InvariantCulture,
                                                           theFormattedDescription, theParameters));
    }

    public static void AddWarning(object theSource, string theDescription)
    {
      AddEntry(theSource, TraceLevel.Warning, theDescription);
    }

    public static void AddError(object theSource, string theFormattedDescription, params object[] theParameters)
    {
      AddEntry(theSource, TraceLevel.Error, string.Format(CultureInfo.InvariantCulture,
                                                         theFormattedDescription, theParameters));
    }

    public static void AddError(object theSource, string theDescription)
    {
      AddEntry(theSource, TraceLevel.Error, theDescription);
    }

    /// <summary>
    /// Writes the message, the exception's full type name and any stack trace as one Error entry.
    /// It then recurses, so each inner exception becomes its own later entry. A null exception logs
    /// nothing.
    /// </summary>
    public static void AddException(object theSource, Exception theException)
    {
      if (theException != null)
      {
        StringBuilder
            lDescription = new StringBuilder(theException.Message);
        lDescription.Append("\r\nEXCEPTION: ");
        lDescription.Append(theException.GetType().FullName);

        if (!string.IsNullOrEmpty(theException.StackTrace))
        {
          lDescription.Append("\r\n");
          lDescription.Append(theException.StackTrace);
        }
        AddEntry(theSource, TraceLevel.Error, lDescription.ToString());

        if (theException.InnerException != null)
        {
          AddException(theSource, theException.InnerException);
        }
      }
    }

    /// <summary>
    /// Calls Stop first, so a second Start drains and joins the previous processor before replacing
    /// it.
    /// </summary>
    public static void Start(string? header = null)
    {
      Trace.AutoFlush = true;

      Stop();

      // Starting a running Stopwatch has no effect, so elapsed time keeps counting across
      // restarts.
      mStopWatch.Start();

      mIncidentLogState = IncidentLogState.Running;
      mIncidentProcessor = new Thread(IncidentProcessing);
      mIncidentProcessor.IsBackground = true;
      mIncidentProcessor.Name = "Incident Processor";
      mIncidentProcessor.Priority = ThreadPriority.Normal;

      if (! string.IsNullOrEmpty(header))
      {
        // Bypasses the level filter. The processor writes the begin banner before dequeuing, so
        // the header appears right after it, without a timestamp.
        AddEntry(header);
      }
      mIncidentProcessor.Start();
    }

    /// <summary>
    /// The stopping message goes through the level filter at Info, so it is dropped when the switch
    /// is set to Warning or Error.
    /// </summary>
    public static void Stop()
    {
      if (mIncidentProcessor != null && mIncidentProcessor.IsAlive)
      {
        AddEntry(typeof(IncidentLog).FullName!, TraceLevel.Info, "Stopping Incident Log ...");
        mIncidentLogState = IncidentLogState.Stopped;

        // The event is set after the state change, so the woken processor sees Stopped and leaves
        // its loop once the queue is empty.
        mIncidentAdded.Set();
        mIncidentProcessor.Join();
      }
      mIncidentProcessor = null;
    }

    private static readonly Queue<IncidentEntry> mIncidentQueue = new ();
    /// <summary>
    /// Several Sets before one WaitOne collapse into a single wake, which is why the processor
    /// drains the whole queue on each wake.
    /// </summary>
    private static AutoResetEvent mIncidentAdded = new (false);
    private static Thread? mIncidentProcessor = null;

    private enum IncidentLogState
    {
      Stopped,
      Running,
      Paused
    }

    private static IncidentLogState mIncidentLogState = IncidentLogState.Stopped;
    private static readonly Stopwatch mStopWatch = new ();
    /// <summary>
    /// The time of day when the type initializes, truncated to whole seconds, e.g. 09:15:42.730
    /// becomes 09:15:42. Adding stopwatch time can pass 24 hours, which the "c" format shows as a
    /// day count, e.g. 1.00:00:05.
    /// </summary>
    private static readonly TimeSpan mStartingTime = TimeSpan.FromSeconds(Math.Floor(DateTime.Now.TimeOfDay.TotalSeconds));
    /// <summary>
    /// With no configured value the switch defaults to Verbose, so every severity passes.
    /// </summary>
    private static readonly TraceSwitch mLevelSwitch = new ("LogLevel",
                                                          "TraceSwitch to set logging level", "Verbose");
    private static void AddEntry(object theSource, TraceLevel theSeverity, string theDescription)
    {
      // TraceLevel runs Off=0, Error=1, Warning=2, Info=3, Verbose=4. With the switch at Warning,
      // an Info entry (3 > 2) is dropped.
      if (mLevelSwitch.Level < theSeverity)
      {
        // filter out incidents as selected by user
        return;
      }

      IncidentEntry
          lEntry = new IncidentEntry(theSource.ToString()!, theDescription, theSeverity, mStartingTime + mStopWatch.Elapsed);
      lock(mIncidentQueue)
      {
        mIncidentQueue.Enqueue(lEntry);
      }
      // Signalled outside the lock, so the woken processor can take the lock at once.
      mIncidentAdded.Set();
    }

    private static void AddEntry(string theDescription)
    {
      // Off marks a raw line. ToString returns only the description, so the source and timestamp
      // are never read.
      IncidentEntry
          lEntry = new IncidentEntry(null!, theDescription, TraceLevel.Off, TimeSpan.MinValue);
      lock(mIncidentQueue)
      {
        mIncidentQueue.Enqueue(lEntry);
      }
      mIncidentAdded.Set();
    }

    private class IncidentEntry
    {
      public readonly string Source;
      public readonly string Description;
      public readonly TraceLevel Severity;
      public readonly TimeSpan TimeStamp;

      internal IncidentEntry(string theSource, string theDescription, TraceLevel theSeverity,
                                   TimeSpan theTimestamp)
      {
        Source = theSource;
        Description = theDescription;
        Severity = theSeverity;
        TimeStamp = theTimestamp;
      }

      /// <summary>
      /// Abbreviates the severity to its first four letters, e.g. Warning becomes "WARN" and Error
      /// becomes "ERRO", giving lines like "09:15:43.1200000|WARN|MyClass|text".
      /// </summary>
      public override string ToString()
      {
        return Severity == TraceLevel.Off
            ? Description
            : string.Format(CultureInfo.InvariantCulture, "{0:c}|{1}|{2}|{3}", TimeStamp,
                                        Severity.ToString().Substring(0, 4).ToUpper(CultureInfo.InvariantCulture), Source,
                                        Description);
      }
    }

    /// <summary>
    /// The outer loop exits only when the state is Stopped and the queue is empty, so entries
    /// queued during shutdown are still written.
    /// </summary>
    private static void IncidentProcessing()
    {
      Trace.AutoFlush = true;
      Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                                   "\n============================================= {0:MM/dd/yyyy HH:mm:ss} INCIDENT LOG BEGIN =============================================",
                                   DateTime.Now));

      do
      {
        mIncidentAdded.WaitOne();

        bool
            lHasIncidentToProcess = true;
        while (mIncidentLogState != IncidentLogState.Paused && lHasIncidentToProcess)
        {
          IncidentEntry?
              lEntry = null;
          lock(mIncidentQueue)
          {
            // Dequeues under the lock but writes outside it, so producers are not blocked while
            // Trace output runs.
            if (lHasIncidentToProcess = (0 < mIncidentQueue.Count))
            {
              lEntry = mIncidentQueue.Dequeue();
            }
          }
          if (lHasIncidentToProcess)
          {
            Trace.WriteLine(lEntry);
          }
        }
      }
      while (mIncidentLogState!=IncidentLogState.Stopped || 0 < mIncidentQueue.Count);

      Trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                                   "{0:MM/dd/yyyy HH:mm:ss} INCIDENT LOG END =============================================",
                                   DateTime.Now));
      // Closes the Trace listeners after the end banner is written.
      Trace.Close();
    }
  }
}
