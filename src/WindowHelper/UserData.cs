using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// The usage record of one conversion: the program converted, the monitor and its
    /// certification, how long it ran, and the depth and pop-out (in percent) at its start and end.
    /// </summary>
    public class UserData
    {
        public static UserData Instance { get; } = new UserData();

        public string monitor_sn;
        public string device_auth_status;
        private string appName;
        private long duration;
        private int depthStart;
        private int zeroPlaneStart;
        private int depthEnd;
        private int zeroPlaneEnd;

        public void SetAppName(string name)
        {
            appName = name;
        }

        /// <summary>
        /// Seconds the conversion ran.
        /// </summary>
        public void SetDuration(long seconds)
        {
            duration = seconds;
        }

        public void SetDepthIntensityStart(int intensity, int zeroPlane)
        {
            depthStart = intensity;
            zeroPlaneStart = zeroPlane;
        }

        public void SetDepthIntensityEnd(int intensity, int zeroPlane)
        {
            depthEnd = intensity;
            zeroPlaneEnd = zeroPlane;
        }

        /// <summary>
        /// app,monitor_sn,device_auth_status,duration,depth start,pop-out start,depth end,pop-out end
        /// </summary>
        public string ToCSV()
        {
            return string.Join(",", appName, monitor_sn, device_auth_status, duration, depthStart, zeroPlaneStart, depthEnd, zeroPlaneEnd);
        }

        /// <summary>
        /// Sends the record to the ReportUrl setting. Throws when the request fails or the server
        /// does not answer errcode 0.
        /// </summary>
        public async Task Report()
        {
            using (var restClient = new RestClient(Properties.Settings.Default.ReportUrl))
            {
                var restRequest = new RestRequest();
                restRequest.AddParameter("app_name", appName);
                restRequest.AddParameter("monitor_sn", monitor_sn);
                restRequest.AddParameter("device_auth_status", device_auth_status);
                restRequest.AddParameter("duration", duration);
                restRequest.AddParameter("depth_start", depthStart);
                restRequest.AddParameter("zero_plane_start", zeroPlaneStart);
                restRequest.AddParameter("depth_end", depthEnd);
                restRequest.AddParameter("zero_plane_end", zeroPlaneEnd);
                RestResponse restResponse = await restClient.ExecuteAsync(restRequest, Method.Get);
                if (!restResponse.IsSuccessful)
                {
                    throw new InvalidOperationException(restResponse.ErrorMessage ?? "HTTP " + (int)restResponse.StatusCode);
                }
                JObject response = JObject.Parse(restResponse.Content);
                if (response.GetValue("errcode")?.ToString() != "0")
                {
                    throw new InvalidOperationException("errmsg: " + response.GetValue("errmsg"));
                }
            }
        }
    }
}
