/*
 * Checks Logger's console output. Each line carries a level, a time, and the logger type's name
 * plus .cs in angle brackets. Exceptions print as warnings, EnableLog mutes everything, and types
 * in the private filterList are the only ones that print. Test parallelization is turned off for
 * the whole assembly, so tests that share static state run one at a time.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LoggerTests
{
    [Fact]
    public void LogsTimeAndTypeAndExceptionsAsWarnings()
    {
        string output = Capture.Console(() =>
        {
            Logger log = Logger.GetLogger(typeof(LoggerTests));
            log.Log("hello");
            log.LogException(new InvalidOperationException("boom"));
            Logger.EnableLog = false;
            log.Log("silent");
            Logger.EnableLog = true;
        });
        Assert.Matches(@"Log: \d\d:\d\d:\d\d <LoggerTests\.cs>hello", output);
        Assert.Contains("Warning: ", output);
        Assert.Contains("<LoggerTests.cs>System.InvalidOperationException: boom", output);
        Assert.DoesNotContain("silent", output);
    }

    [Fact]
    public void FilterListWithoutTheTypeSilencesIt()
    {
        var filterList = (System.Collections.Generic.List<Type>)typeof(Logger).GetField("filterList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        filterList.Add(typeof(string));
        string output = Capture.Console(() =>
        {
            Logger.GetLogger(typeof(LoggerTests)).Log("filtered");
            Logger.GetLogger(typeof(string)).Log("listed");
        });
        // The filter is cleared before the asserts, so a failing assert cannot leave it active for
        // later tests.
        filterList.Clear();
        Assert.DoesNotContain("filtered", output);
        Assert.Contains("<System.String.cs>listed", output);
    }
}
