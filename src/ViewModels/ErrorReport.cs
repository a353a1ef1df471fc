using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;

namespace UniversalDeviceApplication.ViewModels
{
    public class ErrorReport : INotifyPropertyChanged
    {
        DateTime FirstErrorDateTime = DateTime.Now;

        public ObservableCollection<Exception> CurrentErrorMessages = new ObservableCollection<Exception>();
        List<ErrorOccurence> PastErrorCodes = new List<ErrorOccurence>();
        int ForbiddenAccessErrorCount = 0;

        private class ErrorOccurence
        {
            public DateTime OccuredOn;
            public int ErrorCode;
        }


        #region Events


        public event PropertyChangedEventHandler PropertyChanged;
        public event CriticalErrorTrigger OnCriticalErrorTrigger;
        public delegate void CriticalErrorTrigger(Exception errorException, string CustomTitle);

        public event CustomDebugger OnCustomDebugger;
        public delegate void CustomDebugger(string DebugMessage, int DebugLevel = 1);


        #endregion

        private bool _isAppErrorLogged;

        public bool IsAppErrorLogged
        {
            get
            {
                return _isAppErrorLogged;
            }

            set
            {
                _isAppErrorLogged = value;
                OnPropertyChanged("IsAppErrorLogged");
            }
        }


        /// <summary>
        /// Counts the number of occurences regarding a specific unexpected error that has occured
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        private int CountErrorOccurence(int errorCode)
        {
            int SameErrorCount = 0;
            foreach(ErrorOccurence Error in PastErrorCodes)
            {
                if(Error.ErrorCode == errorCode)
                {
                    SameErrorCount += 1;
                }
            }

            return SameErrorCount;
        }

        /// <summary>
        /// Timestamp of 1st occurence of an reoccurring unexpected issue
        /// </summary>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        private DateTime IntitalErrorOccurence(int errorCode)
        {
            int InitialIndex = PastErrorCodes.FindIndex(err => err.ErrorCode == errorCode);
            return PastErrorCodes[InitialIndex].OccuredOn;
        }

        private int ErrorCount = 0;

        /// <summary>
        /// At most 50 cloud error messages per day.
        /// </summary>
        /// <param name="ex"></param>
        public void CaughtErrorMsg(Exception ex)
        {
            #region Error Reoccuring Event

            var cumulativeTime = DateTime.Now.Subtract(FirstErrorDateTime);
            if (cumulativeTime.TotalHours > 23)
            {
                ErrorCount = 0;
                FirstErrorDateTime = DateTime.Now;
            }

            string release = "";
            int buildModifier = 0;
            ErrorOccurence ErrLog = new ErrorOccurence();
            ErrLog.ErrorCode = ex.HResult;
            ErrLog.OccuredOn = DateTime.Now;
            PastErrorCodes.Add(ErrLog);
            PastErrorCodes.RemoveAll(err => err.ErrorCode == ex.HResult && ErrLog.OccuredOn.Subtract(err.OccuredOn).TotalSeconds >= 60); //Only the last 60 seconds count
            var warnInterval = DateTime.Now.Subtract(IntitalErrorOccurence(ex.HResult));
            if (CountErrorOccurence(ex.HResult) > 10 && warnInterval.TotalSeconds < 60)
            {
                OnCriticalErrorTrigger?.Invoke(ex, "Reoccurring error triggered more than 10 times in under 60 seconds!");
                PastErrorCodes.RemoveAll(err => err.ErrorCode == ex.HResult); //Clears the buffer if warning has been displayed
            }
            if (ex.Message.Contains("socket") || ex.Message.Contains("No connection") || ex.Message.Contains("System.Net.Sockets.SocketException"))
            {
                OnCriticalErrorTrigger?.Invoke(ex, "Communication protocol error detected!");
            }
            if (ex.HResult == -2147467259)
            {
                ForbiddenAccessErrorCount++;
                if (ForbiddenAccessErrorCount > 10)
                {
                    ForbiddenAccessErrorCount = 0;
                    OnCriticalErrorTrigger?.Invoke(ex, "Network adapter error...Rebooting the PC may resolve the issue!");
                }
            }

            #endregion

            var ver = typeof(ErrorReport).Assembly.GetName().Version;
            if (0 < ver.Revision && ver.Revision < 101)
            {
                release = "." + ver.Revision.ToString() + " BETA";
            }
            else if (ver.Revision > 100)
            {
                buildModifier = 1;
                release = " rc" + ver.Revision.ToString().Substring(1, 2).TrimStart(new char[] { '0' });
            }
            string currentVersion = ver.Major.ToString() + "." + ver.Minor.ToString() + "." +
                    (ver.Build + buildModifier).ToString() + release;

#if !DEBUG
            if (ErrorCount < 50)
            {
                Log.Logger = new LoggerConfiguration()
                    .WriteTo.Seq("https://applogger.example/")
                    .CreateLogger();

                Log.Error("Application: {Application} || Version: {Version} || User: {UserName} || Machine: {MachineName} || Geo: {GeoLocation} || Error Message: {ErrorMsg} || Stack Trace: {StackTrace}",
                    "GUDA",
                    currentVersion,
                    Environment.UserName,
                    Environment.MachineName,
                    Properties.Settings.Default.myGeoLocation,
                    ex.Message,
                    ex.StackTrace);

                Log.CloseAndFlush();
            }
#endif

            //Parsing the error into a debug window
            OnCustomDebugger?.Invoke(ex.Message);
            OnCustomDebugger?.Invoke(ex.StackTrace, 2);

            CurrentErrorMessages?.Add(ex);
            IsAppErrorLogged = true;
            ErrorCount++;
        }


        public async void ForcedErrorMsg(string msg)
        {
            var ex = new Exception(msg);
            int buildModifier = 0;
            CurrentErrorMessages?.Add(ex);
            IsAppErrorLogged = true;
            string release = "";
            var ver = typeof(ErrorReport).Assembly.GetName().Version;
            if (0 < ver.Revision && ver.Revision < 101)
            {
                release = "." + ver.Revision.ToString() + " BETA";
            }
            else if (ver.Revision > 100)
            {
                buildModifier = 1;
                release = " rc" + ver.Revision.ToString().Substring(1, 2).TrimStart(new char[] { '0' });
            }
            string currentVersion = ver.Major.ToString() + "." + ver.Minor.ToString() + "." +
                    (ver.Build + buildModifier).ToString() + release;

            var cumulativeTime = DateTime.Now.Subtract(FirstErrorDateTime);
            if (cumulativeTime.TotalHours > 23)
            {
                ErrorCount = 0;
                FirstErrorDateTime = DateTime.Now;
            }

#if !DEBUG
            if (ErrorCount < 50)
            {
                Log.Logger = new LoggerConfiguration()
                    .WriteTo.Seq("https://applogger.example/")
                    .CreateLogger();
                Log.Error("Application: {Application} || Version: {Version} || User: {UserName} || Machine: {MachineName} || Geo: {GeoLocation} || Error Message: {ErrorMsg}",
                    "GUDA",
                    currentVersion,
                    Environment.UserName,
                    Environment.MachineName,
                    Properties.Settings.Default.myGeoLocation,
                    msg);

                Log.CloseAndFlush();
            }
#endif

            //Parsing the error into a debug window
            OnCustomDebugger?.Invoke(msg);
            ErrorCount++;
        }

        /// <summary>
        /// Logs all en-route errors
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public async Task ErrorCollection(Exception ex)
        {
            var Now = DateTime.Now;
            try
            {
                var ver = typeof(ErrorReport).Assembly.GetName().Version;
                string CurrentVersion = ver.Major.ToString() + "." + ver.Minor.ToString() + "." +
                    ver.Build.ToString() + "." + ver.Revision.ToString();

                //rebuild record file for each day of the week
                string ErrorRecordFileName = Now.Year.ToString() + "-" + Now.Month.ToString() + "-" +
                    Now.Day.ToString() + " ErrorReport.txt";
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                    "\\GUDA\\";
                Directory.CreateDirectory(folderPath);
                string filePath = System.IO.Path.Combine(folderPath, ErrorRecordFileName);
                using (var sw = new StreamWriter(filePath, true))
                {
                    await sw.WriteLineAsync("[" + Now.ToString() + "] << ERROR " + ex.HResult.ToString() + " >> " + ex.ToString()
                        + "\n[ VERSION: " + CurrentVersion + " ]\n\n");
                    await sw.FlushAsync();
                    sw.Close();
                    sw.Dispose();
                }
            }
            catch (Exception)
            {
            }

            await Task.CompletedTask;
        }


        /// <summary>
        /// Logs all unique system errors
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public async Task GenericError(string msg)
        {
            var Now = DateTime.Now;
            try
            {
                //Parsing the error into a debug window
                OnCustomDebugger?.Invoke(msg);

                var e = new Exception(msg);
                CurrentErrorMessages?.Add(e);
                IsAppErrorLogged = true;

                var ver = typeof(ErrorReport).Assembly.GetName().Version;
                string CurrentVersion = ver.Major.ToString() + "." + ver.Minor.ToString() + "." +
                    ver.Build.ToString() + "." + ver.Revision.ToString();

                //rebuild record file for each day of the week
                string ErrorRecordFileName = Now.Year.ToString() + "-" + Now.Month.ToString() + "-" +
                    Now.Day.ToString() + " ErrorReport.txt";
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    + "\\GUDA\\";
                Directory.CreateDirectory(folderPath);
                string filePath = System.IO.Path.Combine(folderPath, ErrorRecordFileName);
                using (var sw = new StreamWriter(filePath, true))
                {
                    await sw.WriteLineAsync("[" + Now.ToString() + "] " + msg + "\n[ VERSION: " + CurrentVersion + " ]\n\n");
                    await sw.FlushAsync();
                    sw.Close();
                    sw.Dispose();
                }
            }
            catch (Exception e)
            {
                OnCustomDebugger?.Invoke(e.Message);
                OnCustomDebugger?.Invoke(e.StackTrace, 2);
            }

            await Task.CompletedTask;
        }

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public async Task CleanErrorLogFolder()
        {
            try
            {

                string folderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GUDA");
                Directory.CreateDirectory(folderPath);
                string[] errorLogFiles = Directory.GetFiles(folderPath);
                if (errorLogFiles != null)
                {
                    foreach (string errorLogFile in errorLogFiles)
                    {
                        FileInfo fi = new FileInfo(errorLogFile);
                        await Task.Delay(100);
                        if (fi.LastAccessTime < DateTime.Now.AddMonths(-3))
                        {
                            fi.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CaughtErrorMsg(ex);
            }
        }


    }
}
