/*
 * Checks UserData's CSV form and its Report call against an HttpListener on loopback. Fill writes
 * fixed values into the shared UserData.Instance, so every test sees the same object. ReportTo
 * points the ReportUrl setting at a free port and starts Report before it waits for the request.
 * It answers the request with a JSON errcode and returns both the running report task and the
 * request's query string. A nonzero errcode or an address with no listener must make Report throw
 * InvalidOperationException.
 */
using DepthTransformer.WindowHelper;

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using Xunit;

namespace DepthTransformer.Tests
{
    /// <summary>
    /// The usage record of a conversion, filled as MainWindow and ScreenCaptureWindow fill it and
    /// reported to a listener on this machine that the ReportUrl setting points at.
    /// </summary>
    public class UserDataTests
    {
        /// <summary>
        /// The columns are in ToCSV's order, so joining the query values in this order should give
        /// back the CSV line.
        /// </summary>
        private static readonly string[] Columns = { "app_name", "monitor_sn", "device_auth_status", "duration", "depth_start", "zero_plane_start", "depth_end", "zero_plane_end" };

        /// <summary>
        /// From these values ToCSV gives "game.exe,SN-1234,Uncertified,125,50,45,65,30": start
        /// depth 50 and zero plane 45, end depth 65 and zero plane 30.
        /// </summary>
        private static UserData Fill()
        {
            // Instance is a single shared object, so each Fill overwrites the same fields rather
            // than building a new record.
            UserData data = UserData.Instance;
            data.monitor_sn = "SN-1234";
            data.device_auth_status = "Uncertified";
            data.SetAppName("game.exe");
            data.SetDepthIntensityStart(50, 45);
            data.SetDuration(125);
            data.SetDepthIntensityEnd(65, 30);
            return data;
        }

        /// <summary>
        /// A loopback address on a port that nothing listens on.
        /// </summary>
        private static string FreeUrl()
        {
            // Port 0 lets the OS choose a free port; stopping the probe releases it for the
            // HttpListener or leaves it empty.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash, which this URL also supplies to
            // ReportUrl.
            return $"http://127.0.0.1:{port}/report/";
        }

        /// <summary>
        /// Starts a report to a listener that answers with reply; returns the request's query.
        /// </summary>
        private static async Task<(Task report, System.Collections.Specialized.NameValueCollection query)> ReportTo(HttpListener listener, string reply)
        {
            string url = FreeUrl();
            listener.Prefixes.Add(url);
            listener.Start();
            // This changes the process-wide setting that Report reads, and later tests inherit it.
            Properties.Settings.Default.ReportUrl = url;
            // The report task is not awaited here, because it can only finish once the listener
            // below has answered.
            Task report = Fill().Report();
            HttpListenerContext context = await listener.GetContextAsync();
            byte[] body = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            // Closing the response sends it, which lets the report task go on to read the errcode.
            context.Response.Close();
            return (report, context.Request.QueryString);
        }

        [Fact]
        public void ToCSV_HoldsEachValueInItsColumn()
        {
            Assert.Equal("game.exe,SN-1234,Uncertified,125,50,45,65,30", Fill().ToCSV());
        }

        [Fact]
        public async Task Report_DeliversTheRecord()
        {
            using (var listener = new HttpListener())
            {
                var (report, query) = await ReportTo(listener, "{\"errcode\":0}");
                await report;
                // Instance is the object Fill just filled, so its CSV must equal the values the
                // listener received.
                Assert.Equal(UserData.Instance.ToCSV(), string.Join(",", Columns.Select(c => query[c])));
            }
        }

        [Fact]
        public async Task Report_ThrowsWhenRefusedOrNothingListens()
        {
            using (var listener = new HttpListener())
            {
                var (report, _) = await ReportTo(listener, "{\"errcode\":1,\"errmsg\":\"bad\"}");
                // An errcode of 1 must surface as InvalidOperationException when the report task
                // is awaited.
                await Assert.ThrowsAsync<InvalidOperationException>(() => report);
            }
            // The listener is disposed by now, so a fresh free port gives a URL where nothing
            // answers.
            Properties.Settings.Default.ReportUrl = FreeUrl();
            await Assert.ThrowsAsync<InvalidOperationException>(() => Fill().Report());
        }
    }
}
