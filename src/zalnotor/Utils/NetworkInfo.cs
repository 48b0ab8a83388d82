/*
 * Checks whether the remote content servers can be reached and over which link type.
 * GetNetWorkStatus reuses a recent result that is not Offline. Otherwise it probes the primary and
 * then the secondary remote path with GetStringHttpClient and records which one answered in
 * Program.REMOTE_ACTIVE. Only then does it ask Android's connectivity service for the link type.
 * Results live in static fields shared by all callers.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace zalnotor.Utils
{
    internal class NetworkInfo
    {
        /// <summary>
        /// Cached result. Offline is never served from the cache, so an offline device is probed
        /// again on every call.
        /// </summary>
        internal static NetworkStatus networkStatus = NetworkStatus.Offline;
        internal static long lastStatTicks = 0;

        internal static NetworkStatus GetNetWorkStatus()
        {
            if (networkStatus != NetworkStatus.Offline)
            {
                // A tick is 100 ns, so 100,000,000 ticks gives the 10-second cache window.
                if (System.DateTime.Now.Ticks < lastStatTicks + 100000000) //10S
                {
                    return networkStatus;
                }
            }

            // The timestamp and Offline are set before probing, so any failure below leaves the
            // status Offline.
            lastStatTicks = System.DateTime.Now.Ticks;
            networkStatus = NetworkStatus.Offline;

            try
            {
                bool netAvailable = NetworkInterface.GetIsNetworkAvailable();
                if (netAvailable)
                {
                    // Response = "connection=ok"
                    string url = Program.REMOTE_COURSESPATH[0] + "runtimes/runtime22.dat/checkconnection.txt";
                    string response = GetStringHttpClient(url);
                    // Only the exact body "connection=ok" counts. The empty string returned by a
                    // failed request falls through to the secondary server.
                    if (response != "connection=ok")
                    {
                        url = Program.REMOTE_COURSESPATH[1] + "runtimes/runtime22.dat/checkconnection.txt";
                        response = GetStringHttpClient(url);
                        if (response == "connection=ok")
                        {
                            Program.REMOTE_ACTIVE = 1;
                        }
                    }
                    else
                    {
                        Program.REMOTE_ACTIVE = 0;
                    }

                    // The link type is queried only after a server answered, so an available
                    // network alone never yields Mobile or Wifi.
                    if (response == "connection=ok")
                    {
                        networkStatus = GetAndroidNetworkStatus();
                    }
                }
            }
            catch
            {
            }

            return networkStatus;
        }

        /// <summary>
        /// Returns the response body decoded as UTF-8, or an empty string on any failure. Uses a
        /// 10-second timeout and the proxy from MainView.
        /// </summary>
        internal static string GetStringHttpClient(string uri)
        {
            string result = string.Empty;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                req.Proxy = MainView.Proxy;
                req.Timeout = 10000; //10 seconds                    

                req.AllowWriteStreamBuffering = false;

                WebResponse webResp = req.GetResponse();

                using (StreamReader sr = new StreamReader(webResp.GetResponseStream(), Encoding.UTF8))
                {
                    result = sr.ReadToEnd();
                }

                webResp.Close();
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Requires an active network that is both available and connected. Connection types not
        /// listed in the switch stay Offline.
        /// </summary>
        internal static NetworkStatus GetAndroidNetworkStatus()
        {
            // AVAILABLE!=CONNECTED when mobile data network connects to wifi

            var status = NetworkStatus.Offline;

            var connectivityManager = (Android.Net.ConnectivityManager)Android.App.Application.Context.GetSystemService("connectivity");
            var activeNetworkInfo = connectivityManager.ActiveNetworkInfo;

            if (activeNetworkInfo != null && activeNetworkInfo.IsAvailable && activeNetworkInfo.IsConnected)
            {
                var conType = activeNetworkInfo.Type;
                switch (conType)
                {
                    case Android.Net.ConnectivityType.Mobile:
                    case Android.Net.ConnectivityType.MobileMms:
                    case Android.Net.ConnectivityType.MobileSupl:
                    case Android.Net.ConnectivityType.MobileDun:
                    case Android.Net.ConnectivityType.MobileHipri:
                        status = NetworkStatus.Mobile;
                        break;

                    case Android.Net.ConnectivityType.Wifi:
                    case Android.Net.ConnectivityType.Wimax:
                    case Android.Net.ConnectivityType.Ethernet:
                        status = NetworkStatus.Wifi;
                        break;
                }
            }

            return status;
        }


    }//class
} //namespace
