using System;
using System.Net.NetworkInformation;
using System.Threading;
using Telmetra.Data;

namespace Telmetra.Service
{
    class PingResultEventArgs : EventArgs
    {
        public bool Success;
        public PingReply Reply;
    }

    class TraceResultEventArgs : EventArgs
    {
        public bool Success;
        public TraceRouteHop Router;
    }

    class TraceRouteHop
    {
        public string IPAddress;
    }

    /// <summary>
    /// ABL's measurements: pings one host at an interval (PingResult), finds the router, the
    /// first hop on the way to TraceHost that answers (TraceResult), and the upload speed from
    /// the bytes sent.
    /// </summary>
    class PingManager
    {
        const int PingTimeout = 2000; // ms
        const int MaxHops = 8;

        public bool m_bUploadActive;
        public string TraceHost;

        public event EventHandler<PingResultEventArgs> PingResult;
        public event EventHandler<TraceResultEventArgs> TraceResult;

        Timer m_Timer;
        string m_Host;
        int m_Busy;
        long m_LastBytesSent;
        DateTime m_LastSampleTime = DateTime.MinValue;

        public void Start(string host, TimeSpan interval)
        {
            Stop();
            m_Host = host;
            m_Timer = new Timer(OnTimer, null, TimeSpan.Zero, interval);
        }

        public void Stop()
        {
            Timer timer = m_Timer;
            m_Timer = null;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        void OnTimer(object state)
        {
            // A ping that outlasts the interval makes the next tick skip.
            if (Interlocked.Exchange(ref m_Busy, 1) == 1)
            {
                return;
            }

            var args = new PingResultEventArgs();
            try
            {
                args.Reply = new Ping().Send(m_Host, PingTimeout);
                args.Success = (args.Reply.Status == IPStatus.Success);
            }
            catch (Exception)
            {
                args.Success = false;
            }

            try
            {
                PingResult?.Invoke(this, args);
            }
            finally
            {
                m_Busy = 0;
            }
        }

        /// <summary>
        /// Traces on a thread of its own and raises TraceResult once.
        /// </summary>
        public void DetermineRouter(Logging logger)
        {
            string host = TraceHost;
            var thread = new Thread(() =>
            {
                var args = new TraceResultEventArgs();
                try
                {
                    for (int ttl = 1; ttl <= MaxHops && !args.Success; ttl++)
                    {
                        PingReply reply = new Ping().Send(host, PingTimeout, new byte[32], new PingOptions(ttl, true));
                        logger.LogDebug("Trace {0} hop {1}: {2} {3}", host, ttl, reply.Status, reply.Address);

                        if (reply.Status == IPStatus.TtlExpired || reply.Status == IPStatus.Success)
                        {
                            args.Success = true;
                            args.Router = new TraceRouteHop { IPAddress = reply.Address.ToString() };
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.LogError("Trace to {0} failed, {1}", host, e.Message);
                }
                TraceResult?.Invoke(this, args);
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Bytes per second since the last call, or -1 on the first call and while no upload runs.
        /// </summary>
        public double getUploadSpeed(long totalBytesSent)
        {
            DateTime now = DateTime.UtcNow;
            double speed = -1;
            double secs = (now - m_LastSampleTime).TotalSeconds;

            if (m_LastSampleTime != DateTime.MinValue && m_bUploadActive && secs > 0)
            {
                speed = (totalBytesSent - m_LastBytesSent) / secs;
            }

            m_LastSampleTime = now;
            m_LastBytesSent = totalBytesSent;
            return speed;
        }

        /// <summary>
        /// The share by which to cut the speed for an RTT of rttFactor times the maximum: up to
        /// 10% over is let pass (-1, no change), then 5%, 10% and 20% cuts.
        /// </summary>
        public double getDownPercent(double rttFactor)
        {
            if (rttFactor <= 1.1) return -1;
            if (rttFactor <= 1.5) return 0.05;
            if (rttFactor <= 2.0) return 0.1;
            return 0.2;
        }
    }
}
