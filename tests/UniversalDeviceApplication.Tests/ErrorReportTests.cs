/*
 * Tests ErrorReport: which caught exceptions raise OnCriticalErrorTrigger and with what title, how
 * repeats of the same error within a minute are counted, and what reaches OnCustomDebugger and
 * CurrentErrorMessages. xUnit builds a new instance of the class for each test, so each test
 * starts with a fresh report. The constructor records each critical title, and each debug line as
 * level:message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using UniversalDeviceApplication.ViewModels;
using Xunit;

namespace UniversalDeviceApplication.Tests
{
    public class ErrorReportTests
    {
        private readonly ErrorReport report = new ErrorReport();
        private readonly List<string> criticalTitles = new List<string>();
        private readonly List<string> debugLines = new List<string>();

        public ErrorReportTests()
        {
            report.OnCriticalErrorTrigger += (ex, title) => criticalTitles.Add(title);
            report.OnCustomDebugger += (msg, level) => debugLines.Add(level + ":" + msg);
        }

        /// <summary>
        /// Throwing and catching gives the exception a stack trace, which an exception that is only
        /// constructed does not have.
        /// </summary>
        private static Exception Thrown(Exception ex)
        {
            try { throw ex; } catch (Exception caught) { return caught; }
        }

        [Fact]
        public void CaughtErrorIsKeptFlaggedAndShownInTheDebugPane()
        {
            bool announced = false;
            // Becomes true if any PropertyChanged during the call names IsAppErrorLogged, even if
            // other properties are announced after it.
            report.PropertyChanged += (s, e) => announced |= e.PropertyName == "IsAppErrorLogged";
            Exception ex = Thrown(new InvalidOperationException("bad state"));

            report.CaughtErrorMsg(ex);

            Assert.Same(ex, Assert.Single(report.CurrentErrorMessages));
            Assert.True(report.IsAppErrorLogged);
            Assert.True(announced);
            // The message is written first at level 1. The second line, at level 2, is checked
            // only by its prefix.
            Assert.Equal("1:bad state", debugLines[0]);
            Assert.StartsWith("2:", debugLines[1]);
            Assert.Empty(criticalTitles);
        }

        [Fact]
        public void SocketErrorIsCritical()
        {
            // Only the message text can mark this plain Exception as a connection failure, and
            // that alone is expected to raise the critical title.
            report.CaughtErrorMsg(new Exception("No connection could be made"));

            Assert.Equal(new[] { "Communication protocol error detected!" }, criticalTitles);
        }

        [Fact]
        public void SameErrorElevenTimesInAMinuteIsReportedOnceAsReoccurring()
        {
            // The loop runs 21 times, not 11, so the test also shows that the warning is raised
            // once rather than again for each occurrence past the tenth.
            for (int i = 0; i < 21; i++)
            {
                report.CaughtErrorMsg(new ExternalException("again", 1234));
            }

            Assert.Equal(new[] { "Reoccurring error triggered more than 10 times in under 60 seconds!" }, criticalTitles);
        }

        [Fact]
        public void ErrorsOlderThanAMinuteDoNotHoldBackTheReoccurringWarning()
        {
            for (int i = 0; i < 3; i++)
            {
                report.CaughtErrorMsg(new ExternalException("again", 1234));
            }
            // The three occurrences are moved two minutes into the past.
            FieldInfo pastErrors = typeof(ErrorReport).GetField("PastErrorCodes", BindingFlags.NonPublic | BindingFlags.Instance);
            // The private list is reached by reflection, and each entry's OccuredOn field is set
            // back, outside the one-minute window.
            foreach (object occurrence in (IEnumerable)pastErrors.GetValue(report))
            {
                occurrence.GetType().GetField("OccuredOn").SetValue(occurrence, DateTime.Now.AddMinutes(-2));
            }

            // Eleven fresh occurrences on their own pass the limit of 10, so the warning must
            // still come exactly once after the three stale ones.
            for (int i = 0; i < 11; i++)
            {
                report.CaughtErrorMsg(new ExternalException("again", 1234));
            }

            Assert.Equal(new[] { "Reoccurring error triggered more than 10 times in under 60 seconds!" }, criticalTitles);
        }

        [Fact]
        public void NetworkAdapterErrorIsCriticalOnTheEleventhTime()
        {
            for (int i = 0; i < 10; i++)
            {
                // This is the error code that the test pairs with the network adapter title. Ten
                // occurrences must not raise it yet.
                report.CaughtErrorMsg(new ExternalException("forbidden", -2147467259));
            }
            Assert.DoesNotContain("Network adapter error...Rebooting the PC may resolve the issue!", criticalTitles);

            report.CaughtErrorMsg(new ExternalException("forbidden", -2147467259));

            Assert.Contains("Network adapter error...Rebooting the PC may resolve the issue!", criticalTitles);
        }

        [Fact]
        public void ForcedErrorIsKeptAndShown()
        {
            // The report is given only text. It is expected to keep it as an exception whose
            // Message is that text, and to write a single level-1 debug line with no second one.
            report.ForcedErrorMsg("device refused");

            Assert.Equal("device refused", Assert.Single(report.CurrentErrorMessages).Message);
            Assert.True(report.IsAppErrorLogged);
            Assert.Equal(new[] { "1:device refused" }, debugLines);
        }
    }
}
