using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace UniversalDeviceApplication.ViewModels {
    /// <summary>
    /// Writes to one append-only text file per day under the common application data folder. Every
    /// failure is swallowed, so logging never throws into the caller.
    /// </summary>
    public class ErrorReport {
        public async Task ErrorCollection( Exception ex ) {
            DateTime _timestamp = DateTime.Now;

            try {
                Version _version = Assembly.GetExecutingAssembly().GetName().Version;
                string _assemblyVersion = _version.Major + "." + _version.Minor + "." + _version.Build + "." + _version.Revision;

                // Month and day are not zero-padded, so single-digit months and days give shorter
                // names.
                string _fileName = _timestamp.Year.ToString() + "-" + _timestamp.Month.ToString() + "-" + _timestamp.Day.ToString() + " ErrorReport.txt";
                string _filePath = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ) + "\\GUDA\\";
                // StreamWriter does not create missing folders. CreateDirectory does nothing if
                // the folder already exists.
                Directory.CreateDirectory( _filePath );
                string FileName = System.IO.Path.Combine( _filePath, _fileName );

                // Append mode, so every entry from the same day collects in the same file.
                using( StreamWriter sw = new StreamWriter( FileName, true ) ) {
                    await sw.WriteLineAsync( "[" + _timestamp + "] << ERROR " + ex.HResult + " >> " + ex.ToString() + "\n[ VERSION: " + _assemblyVersion + " ]" + "\n\n" );
                    await sw.FlushAsync();
                    sw.Close();
                    sw.Dispose();
                }
            } catch( Exception ) { }

            await Task.CompletedTask;
        }

        public async Task GenericError( string msg ) {
            DateTime _timestamp = DateTime.Now;

            try {
                Version _version = Assembly.GetExecutingAssembly().GetName().Version;
                string _assemblyVersion = _version.Major + "." + _version.Minor + "." + _version.Build + "." + _version.Revision;

                string _fileName = _timestamp.Year.ToString() + "-" + _timestamp.Month.ToString() + "-" + _timestamp.Day.ToString() + " ErrorReport.txt";
                string _filePath = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ) + "\\GUDA\\";
                Directory.CreateDirectory( _filePath );
                string FileName = System.IO.Path.Combine( _filePath, _fileName );

                using( StreamWriter sw = new StreamWriter( FileName, true ) ) {
                    await sw.WriteLineAsync( "[" + _timestamp + "] " + msg + "\n[ VERSION: " + _assemblyVersion + " ]" + "\n\n" );
                    await sw.FlushAsync();
                    sw.Close();
                    sw.Dispose();
                }
            } catch( Exception ) { }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Removes any file in the log folder not accessed for three months. It runs on every file
        /// there, not only on error reports.
        /// </summary>
        public async Task CleanErrorLogFolder() {
            try {
                string _filePath = System.IO.Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "GUDA" );
                Directory.CreateDirectory( _filePath );
                string[] _fileList = Directory.GetFiles( _filePath );

                if( _fileList != null ) {
                    foreach( string file in _fileList ) {
                        FileInfo fi = new FileInfo( file );
                        if( fi.LastAccessTime < DateTime.Now.AddMonths( -3 ) )
                            fi.Delete();
                    }
                }
            } catch( Exception ex ) {
                // ErrorCollection swallows its own failures, so a failing cleanup cannot loop back
                // into itself.
                await ErrorCollection( ex );
            }
        }
    }
}
