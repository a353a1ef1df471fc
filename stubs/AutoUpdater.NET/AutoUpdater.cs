// Replacement for AutoUpdater.NET, which no package registry here serves, with only the call the
// program makes: Start reads the update feed at the given address (an item with a version and a
// url) in the background and, when it names a newer version than the running program, offers to
// open its download. A feed that cannot be read (as on a machine without a network) offers
// nothing.
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static void Start(string appCastUrl)
        {
            Version current = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Version;
            SynchronizationContext caller = SynchronizationContext.Current ?? new SynchronizationContext();
            Task.Run(async () =>
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        XElement item = XDocument.Parse(await client.GetStringAsync(appCastUrl)).Root;
                        item = item.Name.LocalName == "item" ? item : item.Element("item");
                        Version offered = new Version((string)item.Element("version"));
                        string download = (string)item.Element("url");
                        if (offered > current)
                        {
                            caller.Post(state => Offer(offered, download), null);
                        }
                    }
                }
                catch (Exception) { }
            });
        }

        private static void Offer(Version offered, string download)
        {
            if (MessageBox.Show("Version " + offered + " is available. Download it now?", "Update Available", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Process.Start(download);
            }
        }
    }
}
