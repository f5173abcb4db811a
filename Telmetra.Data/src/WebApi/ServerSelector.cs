/*
 * Picks a backup server from a prioritized list by time of day and by whether it answers a ping.
 * GetBackupServer loads the day and night start times and the server list from a response, then
 * SelectServer narrows the list to the servers that share the highest priority for the current
 * period. A single candidate is pinged and, if it fails, dropped before the search repeats;
 * several candidates go to SelectByPingTest, which keeps the quickest reply. m_LastSelectedServer
 * carries over between calls and is the fallback when no candidate answers. The static helpers
 * convert server lists to and from JSON and build a two-server default list.
 */
namespace Telmetra.Data.WebApi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.NetworkInformation;
    using Telmetra.Data;
    using Newtonsoft.Json;

    public class ServerSelector
    {
        public TimeSpan DayStartTime = new TimeSpan(21, 30, 0);
        public TimeSpan NightStartTime = new TimeSpan(8, 30, 0);
        /// <summary>
        /// Must be set, by GetBackupServer or directly, before SelectServer runs, because copying a
        /// null list throws.
        /// </summary>
        public List<BackupServer> m_BackupServers;
        /// <summary>
        /// Set by successful selections and pinged again as the fallback; its PingTime is refreshed
        /// each time it is reused.
        /// </summary>
        public BackupServer m_LastSelectedServer;

        /// <summary>
        /// Night is the UTC range from NightStartTime up to DayStartTime, across midnight when
        /// NightStartTime is the later one; with the defaults 08:30 to 21:30 UTC counts as night.
        /// </summary>
        public bool IsNightTime
        {
            get
            {
                var currUtcTime = DateTime.UtcNow.TimeOfDay;
                bool isNight = NightStartTime > DayStartTime ?
                               currUtcTime >= NightStartTime || currUtcTime < DayStartTime :
                               currUtcTime >= NightStartTime && currUtcTime < DayStartTime;
                return isNight;
            }
        }

        public BackupServer GetBackupServer(BackupServerResp resp)
        {
            // These calls overwrite the public fields, so IsNightTime follows the server's times
            // from this call on.
            DayStartTime = resp.Time.DayStartTime;
            NightStartTime = resp.Time.NightStartTime;
            m_BackupServers = resp.Servers;

            return SelectServer();
        }

        public BackupServer SelectServer()
        {
            // Failed servers are removed from a copy, so they remain in m_BackupServers for the
            // next call; the BackupServer objects are shared, though, so PingTime updates show in
            // both lists.
            var servers = new List<BackupServer>(m_BackupServers);
            while (true)
            {
                if (servers.Count == 0)
                {
                    // We in a bad scenario. Exit;
                    return null;
                }

                // Get list of servers with max prioroty
                List<BackupServer> bestServers;
                // With the default times at 12:00 UTC this is night, so among the default servers
                // only backup02, with NightPriority 100, becomes a candidate.
                if (IsNightTime)
                {
                    // The count check above keeps Max from running on an empty list, where it
                    // would throw.
                    var maxPriority = servers.Max(x => x.NightPriority);
                    bestServers = servers.Where(x => x.NightPriority == maxPriority).ToList();
                }
                else
                {
                    var maxPriority = servers.Max(x => x.DayPriority);
                    bestServers = servers.Where(x => x.DayPriority == maxPriority).ToList();
                }

                // If we get empty server we will ping the last selected and use it
                if (bestServers.Count == 0)
                {
                    if (m_LastSelectedServer != null)
                    {
                        var lastPingReply = PingServer(m_LastSelectedServer.Fqdn);
                        if (lastPingReply != null && lastPingReply.Status == IPStatus.Success)
                        {
                            m_LastSelectedServer.PingTime = lastPingReply.RoundtripTime;
                            return m_LastSelectedServer;
                        }
                    }
                    return null;
                }

                // If count is one we just ping and return
                if (bestServers.Count == 1)
                {
                    var singleServer = bestServers[0];
                    var singlePingReply = PingServer(singleServer.Fqdn);

                    if (singlePingReply != null && singlePingReply.Status == IPStatus.Success)
                    {
                        m_LastSelectedServer = bestServers[0];
                        m_LastSelectedServer.PingTime = singlePingReply.RoundtripTime;
                        return m_LastSelectedServer;
                    }
                    // we failed in this server. Remove it from the list
                    // and restart to select other servers.
                    servers.Remove(bestServers[0]);
                    // Each pass removes one server, so the loop ends once the list runs out; for
                    // example, if backup02 fails at night, the next pass leaves backup01 as the
                    // sole best server.
                    continue;
                }

                // the list has more than one servers. Ping all of them.
                return SelectByPingTest(bestServers);
            }    // end of while
        }

        public BackupServer SelectByPingTest(List<BackupServer> servers)
        {
            var pingedServers = new List<BackupServer>();
            // One Ping instance is reused for every server in the loop and disposed when the
            // method returns.
            using var pingSender = new System.Net.NetworkInformation.Ping();
            foreach (var server in servers)
            {
                try
                {
                    // Send blocks for each server, so the total wait grows with the list length;
                    // an exception for one host is logged so the rest are still tried.
                    var reply = pingSender.Send(server.Fqdn);
                    if (reply.Status != IPStatus.Success)
                    {
                        continue;
                    }
                    server.PingTime = reply.RoundtripTime;
                    pingedServers.Add(server);
                }
                //catch an exception if the host does not reply.
                catch (Exception exp)
                {
                    Console.WriteLine("Ping Exception {0}", exp);
                }
            }
            if (pingedServers.Count == 0)
            {
                // All failed. Try last server again and hope it works
                if (m_LastSelectedServer != null)
                {
                    // The fallback can return a server outside the candidate list, since
                    // m_LastSelectedServer may come from an earlier call.
                    var lastPingReply = PingServer(m_LastSelectedServer.Fqdn);
                    if (lastPingReply != null && lastPingReply.Status == IPStatus.Success)
                    {
                        m_LastSelectedServer.PingTime = lastPingReply.RoundtripTime;
                        return m_LastSelectedServer;
                    }
                }
                return null;
            }

            if (pingedServers.Count == 1)
            {
                m_LastSelectedServer = pingedServers[0];
                return m_LastSelectedServer;
            }

            // There are more than one alive servers, Select the one with best time
            var minTime = pingedServers.Min(x => x.PingTime);
            // Ties on PingTime go to the first server in list order; replies of 40, 25 and 25 ms
            // pick the first 25 ms server.
            var bestServer = pingedServers.Where(x => x.PingTime == minTime).FirstOrDefault();
            if (bestServer != null)
            {
                m_LastSelectedServer = bestServer;
            }

            return bestServer;   // Can be null or set
        }


        /// <summary>
        /// Returns null instead of throwing when Send fails, so callers check for null before
        /// reading Status.
        /// </summary>
        public static PingReply PingServer(string address)
        {
            try
            {
                using var pingSender = new System.Net.NetworkInformation.Ping();
                var reply = pingSender.Send(address);
                return reply;
            }
            //catch an exception if the host does not reply.
            catch (Exception)
            {
                return null;
            }
        }

        public static string ServerListString(List<BackupServer> servers)
        {
            try
            {
                string s = JsonConvert.SerializeObject(servers);
                return s;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static List<BackupServer> ServersFromString(string s)
        {
            try
            {
                // Malformed JSON is caught and yields null, and the JSON text null also
                // deserializes to null.
                var servers = JsonConvert.DeserializeObject<List<BackupServer>>(s);
                return servers;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The priorities mirror each other: backup01 leads by day (100 vs 20) and backup02 by
        /// night, so each period has a single first choice.
        /// </summary>
        public static List<BackupServer> GetDefaultServers()
        {
            List<BackupServer> servers = new List<BackupServer>();
            var server1 = new BackupServer
            {
                DayPriority = 100,
                NightPriority = 20,
                Fqdn = "backup01.example",
                Ip = "203.0.113.10"
            };

            var server2 = new BackupServer
            {
                DayPriority = 20,
                NightPriority = 100,
                Fqdn = "backup02.example",
                Ip = "203.0.113.11"
            };

            servers.Add(server1);
            servers.Add(server2);
            return servers;
        }

        public static string GetNewServersList()
        {
            var servers = GetDefaultServers();
            // Returns the default list as JSON in the form that ServersFromString reads back, or
            // null if serialization throws.
            return ServerListString(servers);
        }

    }
}
