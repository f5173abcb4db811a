/*
 * Runs a pool of Uploader workers that upload archives in parallel, all sharing one auth token,
 * cookie container, server address and day/night speed limits. StartUploads creates the initial
 * workers and records the progress and completion handlers that SetTurboCount later attaches to
 * workers it adds. SendArchive passes an item to the first idle worker. SetServer and SetSpeeds
 * push their changes to every live worker. StopUploads waits for all workers to finish and then
 * empties the pool, after which StartUploads can build it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Telmetra.Data.WebApi
{
    public class ArchiveUploader
    {
        /// <summary>
        /// Daytime runs from 09:00 up to 19:00.
        /// </summary>
        private static TimeSpan DayStartTime = new TimeSpan(9, 0, 0);
        /// <summary>
        /// With DayStartTime, times from 19:00 up to 09:00 the next morning count as night.
        /// </summary>
        private static TimeSpan NightStartTime = new TimeSpan(19, 0, 0);
        private int m_MaxUploads;
        private string m_Address;
        private string m_AuthToken;
        /// <summary>
        /// Last applied limits, compared so an unchanged call does nothing; an uploader starts at
        /// 100 and is given them when it is made.
        /// </summary>
        private int LastDaySpeed = 100;
        private int LastNightSpeed = 100;
        /// <summary>
        /// One container shared by every worker, so cookies set during one upload are seen by the
        /// others.
        /// </summary>
        private CookieContainer m_CookieContainer;
        private IArchProg ProgDelegate;
        /// <summary>
        /// Set only by the two-argument StartUploads and reused when SetTurboCount adds workers; it
        /// stays null if the parameterless StartUploads was used.
        /// </summary>
        private SendProgressDelegate m_ProgressDelegate;
        private ArchiveSendResult m_SendCompleteDelegate;
        /// <summary>
        /// After SetTurboCount grows the pool, each worker's m_Id matches its index in this list.
        /// </summary>
        private List<Uploader> m_Uploaders;

        public ArchiveUploader(string authToken, int maxUploads, IArchProg progDele)
        {
            m_AuthToken = authToken;
            m_MaxUploads = maxUploads;
            m_Address = BaseAddresses.Bw.Server;
            m_CookieContainer = new CookieContainer();
            ProgDelegate = progDele;
            m_Uploaders = new List<Uploader>();
        }

        public void SetServer(string server)
        {
            // A bare host gets an https scheme; workers created later pick up m_Address when they
            // are made.
            m_Address = string.Format("https://{0}", server);
            foreach (var up in m_Uploaders)
                up.m_BaseAddress = m_Address;
        }

        /// <summary>
        /// Count is clamped to 1..8, so 12 becomes 8 and 0 becomes 1; the pool is then grown or
        /// shrunk to that size.
        /// </summary>
        public void SetTurboCount(int count)
        {
            if (count > 8) count = 8;
            if (count <= 0) count = 1;
            if (m_MaxUploads == count) return;

            if (m_MaxUploads < count)
            {
                m_MaxUploads = count;
                while (m_Uploaders.Count < m_MaxUploads)
                {
                    var upl = new Uploader(m_AuthToken, m_Uploaders.Count, m_CookieContainer, ProgDelegate);
                    upl.OnSendCompleted += m_SendCompleteDelegate;
                    upl.OnSendProgress += m_ProgressDelegate;
                    upl.m_BaseAddress = m_Address;
                    upl.UpdateSpeeds(LastDaySpeed, LastNightSpeed);
                    upl.StartUploader();
                    m_Uploaders.Add(upl);
                }

                // Renumbers every worker so that ids run 0..n-1, matching the list positions.
                for (var i = 0; i < m_Uploaders.Count; i++)
                    m_Uploaders[i].m_Id = i;

                return;
            }

            // Workers are removed from the end of the list after StopUploader is called, without
            // waiting for them to reach Finished.
            m_MaxUploads = count;
            while (m_Uploaders.Count > m_MaxUploads)
            {
                var upl = m_Uploaders[m_Uploaders.Count - 1];
                upl.StopUploader();
                m_Uploaders.Remove(upl);
            }
        }

        public bool IsNightTime
        {
            get
            {
                // Uses local time: 08:59 and 19:00 are night, while 09:00 and 18:59 are day.
                var curTimeSpan = DateTime.Now.TimeOfDay;
                return (curTimeSpan >= NightStartTime || curTimeSpan < DayStartTime);
            }
        }

        public void SetSpeeds(int daySpeed, int nightSpeed)
        {
            // Limits are clamped to 0..100, so (150, -5) becomes (100, 0) before being compared
            // with the last values.
            if (daySpeed > 100) daySpeed = 100;
            if (daySpeed < 0) daySpeed = 0;
            if (nightSpeed > 100) nightSpeed = 100;
            if (nightSpeed < 0) nightSpeed = 0;

            if (LastDaySpeed == daySpeed && LastNightSpeed == nightSpeed) return;

            Logging.Debug("Upload speeds changed Peak: {0}->{1}, Night: {2}->{3}",
                LastDaySpeed, daySpeed, LastNightSpeed, nightSpeed);
            LastDaySpeed = daySpeed;
            LastNightSpeed = nightSpeed;

            foreach (var up in m_Uploaders) up.UpdateSpeeds(daySpeed, nightSpeed);
        }

        /// <summary>
        /// Blocks on the static token overload; a transport error or a non-success status is
        /// returned as a GenericResponse with SYSTEM_ERROR instead of being thrown.
        /// </summary>
        public GenericResponse EndSubSession(string subTicket)
        {
            try
            {
                var req = new EndSubSessionReq();
                req.SubTicket = subTicket;
                var taskEndSession = ApiClientBase.ExecuteRequest<GenericResponse>(m_AuthToken, m_Address,
                    BaseAddresses.Bw.EndSubSession, req);
                var resp = taskEndSession.GetAwaiter().GetResult();
                return resp;
            }
            catch (Exception ex)
            {
                var res = new GenericResponse()
                {
                    Status = "Error",
                    Error = ErrorCodes.SYSTEM_ERROR,
                    ErrorMessage = $"{ex}"
                };
                return res;
            }
        }

        public void StartUploads()
        {
            // Adds to the existing list without clearing it, so calling this again before
            // StopUploads adds a second set of workers.
            for (var i = 0; i < m_MaxUploads; i++)
            {
                var upl = new Uploader(m_AuthToken, i, m_CookieContainer, ProgDelegate);
                upl.OnSendCompleted += m_SendCompleteDelegate;
                upl.OnSendProgress += m_ProgressDelegate;
                upl.m_BaseAddress = m_Address;
                upl.UpdateSpeeds(LastDaySpeed, LastNightSpeed);
                upl.StartUploader();
                m_Uploaders.Add(upl);
            }
        }

        public void StartUploads(SendProgressDelegate onProgress, ArchiveSendResult onComplete)
        {
            m_ProgressDelegate = onProgress;
            m_SendCompleteDelegate = onComplete;

            for (var i = 0; i < m_MaxUploads; i++)
            {
                var upl = new Uploader(m_AuthToken, i, m_CookieContainer, ProgDelegate);
                upl.OnSendCompleted += m_SendCompleteDelegate;
                upl.OnSendProgress += m_ProgressDelegate;
                upl.m_BaseAddress = m_Address;
                upl.UpdateSpeeds(LastDaySpeed, LastNightSpeed);
                upl.StartUploader();
                m_Uploaders.Add(upl);
            }
        }

        public int ActiveUploads
        {
            get
            {
                var count = m_Uploaders.Count(x => x.State == UploaderState.Busy);
                return count;
            }
        }

        /// <summary>
        /// Signals every worker, then checks every 200 ms and signals again the first one not yet
        /// Finished; it blocks until all workers report Finished, then clears the pool.
        /// </summary>
        public void StopUploads()
        {
            foreach (var up in m_Uploaders) up.StopUploader();

            Uploader f;
            while (true)
            {
                Thread.Sleep(200);
                f = m_Uploaders.Where(x => x.State != UploaderState.Finished).FirstOrDefault();
                if (f == null) break;
                f.StopUploader();
            }

            m_Uploaders.Clear();
        }

        /// <summary>
        /// Returns 0 once the item is handed to the first idle worker, or -1 without queuing
        /// anything when none is idle, so the caller has to offer the item again later.
        /// </summary>
        public int SendArchive(UploadItem uploadArch)
        {
            var free = m_Uploaders.Where(x => x.State == UploaderState.Idle).FirstOrDefault();
            if (free == null) return -1;

            free.Upload(uploadArch);

            return 0;
        }
    }
}
