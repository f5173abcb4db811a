namespace Telmetra.Data.WebApi
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Http.Handlers;

    /// <summary>
    /// Client for time API
    /// </summary>
    public class TimeClient
    {
        #region Private Members
        private HttpClient m_HttpClient;
        private double m_Diff;
        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Constructor
        /// NO args: auth server is default server
        /// </summary>
        public TimeClient()
        {
            m_HttpClient = new HttpClient();
            m_HttpClient.BaseAddress = new Uri("https://auth01.example");

            // JSON requests
            m_HttpClient.DefaultRequestHeaders.Accept.Clear();
            m_HttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
        #endregion Constructors

        /// <summary>
        /// Retries up to 10 times and returns at the first success from the third attempt on, adding
        /// the average half round trip of the successful attempts after the first; m_Diff is reset
        /// on the first attempt.
        /// </summary>
        public DateTimeOffset GetServerTime()
        {
            m_Diff = 0;
            int samples = 0;
            TimeSpan? lastOffset = null;
            var srvTime = DateTimeOffset.MinValue;
            for (int trial = 0; trial < 10; trial++)
            {
                srvTime = GetTime();
                // Drops the half round trip of the first attempt from the average.
                if (trial == 0) { m_Diff = 0; }
                if (srvTime == DateTimeOffset.MinValue) { continue; }
                lastOffset = srvTime - DateTimeOffset.Now;
                if (trial > 0) { samples++; }

                if (trial > 1)
                {
                    m_Diff /= samples;
                    return srvTime.AddMilliseconds(m_Diff);
                }

            }
            // MinValue here means no usable reply arrived in any of the 10 attempts; else the last
            // reply's offset from the local clock is applied to the time now.
            if (lastOffset == null) { return srvTime; }
            return (DateTimeOffset.Now + lastOffset.Value).AddMilliseconds(samples > 0 ? m_Diff / samples : 0);
        }

        private DateTimeOffset GetTime()
        {
            try
            {
                // Local clock readings around the request; half of their difference is taken as
                // the one-way network delay.
                var clientReqSendTime = DateTime.Now;
                var timeResp = m_HttpClient.GetAsync(BaseAddresses.Auth.ServerTime);
                timeResp.Wait();

                var resp = timeResp.Result;

                resp.EnsureSuccessStatusCode();

                var srvResp = resp.Content.ReadAsAsync<ServerTimeResp>();
                srvResp.Wait();
                var serverResult = srvResp.Result;

                var clientRespRecTime = DateTime.Now;

                if (serverResult.Status == "Ok")
                {
                    // Calculate network speed and add it to final result.
                    m_Diff += (clientRespRecTime - clientReqSendTime).TotalMilliseconds / 2;
                    return serverResult.ServerDateTime;
                }
            }
            catch (Exception)
            {
                return DateTimeOffset.MinValue;
            }
            return DateTimeOffset.MinValue;
        }
    }
}
