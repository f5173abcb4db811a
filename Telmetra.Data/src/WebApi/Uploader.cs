/*
 * Uploads archive files to the backup server on a background thread, one item at a time. Upload
 * stores the item and signals an AutoResetEvent; UploadThread wakes, streams the file as a
 * multipart POST in SendArch, and reports the result through OnSendCompleted. ArchProgUpdate and
 * OnSendProgress report progress after every chunk. A speed percentage, picked by local time of
 * day from the peak and night settings, throttles the send by shrinking the chunk buffer and
 * sleeping between chunks. StartUploader must run before items are processed, and m_BaseAddress
 * must be set before SendArch builds its URL.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using System.Diagnostics;
using Telmetra.Data;
using System.Management;

namespace Telmetra.Data.WebApi
{
    internal class Uploader
    {
        static TimeSpan DayStartTime = new TimeSpan(9, 0, 0);
        static TimeSpan NightStartTime = new TimeSpan(19, 0, 0);

        string m_AuthToken;
        string m_LastUrl;
        string m_LastResp;
        int LastDelay;
        Logging m_Logger;
        AutoResetEvent m_SyncEvent;
        bool m_Stop;
        Byte[] m_Buffer;

        UploadItem m_UploadItem;
        Thread m_UploadThread;
        IArchProg ProgDelegate;

        public UploaderState State { get; set; }
        public int m_Id;
        CookieContainer m_CookieContainer;

        public event SendProgressDelegate OnSendProgress;
        public event ArchiveSendResult OnSendCompleted;

        public string m_BaseAddress;

        /// <summary>
        /// Speeds are percentages where 100 means no throttling. LastTppSpeed starts at 0, so the
        /// first chunk sent always counts as a change and triggers ResizeBuffer.
        /// </summary>
        int PeakTppSpeed;
        int NightTppSpeed;
        int LastTppSpeed;

        /// <summary>
        /// Writes its log to uploader-&lt;id&gt;.log under the data path. Any failure to open the
        /// log is swallowed, so a bad log path does not stop the uploader from being built.
        /// </summary>
        public Uploader(string authToken, int id, CookieContainer cookieContainer, IArchProg progDelegate)
        {
            m_AuthToken = authToken;
            State = UploaderState.None;
            m_Stop = false;
            m_SyncEvent = new AutoResetEvent(false);
            m_Id = id;
            m_CookieContainer = cookieContainer;
            // 0x20000 bytes is 1 << 17, the size ResizeBuffer picks for speed 100, so an
            // unthrottled start needs no resize.
            m_Buffer = new Byte[0x20000];
            m_UploadThread = null;
            ProgDelegate = progDelegate;
            PeakTppSpeed = 100;
            NightTppSpeed = 100;

            m_Logger = new Logging();
            try
            {
                String logFile = String.Format("{0}\\uploader-{1}.log", PathUtils.TelmetraDataPath, id);
                m_Logger.Open(logFile, LogLevel.Debug);
                m_Logger.LogDebug("Uploader-{0} Created", id);
            }
            catch (Exception)
            {
            }
        }

        public void UpdateSpeeds(int daySpeed, int nightSpeed)
        {
            m_Logger.LogDebug("Speeds changed to Peak: {0}, Night: {1}", daySpeed, nightSpeed);
            NightTppSpeed = nightSpeed;
            PeakTppSpeed = daySpeed;
        }


        public void StartUploader()
        {

            // A second call does nothing, and a stopped uploader cannot be started again, because
            // m_UploadThread is never cleared.
            if (m_UploadThread != null)
            {
                return;
            }

            ThreadStart uploadThreadStart = new ThreadStart(UploadThread);
            m_UploadThread = new Thread(uploadThreadStart);
            m_UploadThread.IsBackground = true;
            m_UploadThread.Start();
        }

        public void StopUploader()
        {
            m_Stop = true;
            m_SyncEvent.Set();
        }

        public void Upload(UploadItem uploadArch)
        {
            // Only one pending item is held, and the event does not count signals. If Upload is
            // called twice before the thread wakes, only the later item is sent.
            m_UploadItem = uploadArch;
            m_SyncEvent.Set();
        }

        bool IsNightTime
        {
            get
            {
                TimeSpan time = DateTime.Now.TimeOfDay;
                // Night runs from 19:00 up to 09:00, so 08:59 counts as night and 09:00 as day.
                return (time >= NightStartTime || time < DayStartTime);
            }
        }

        public void UploadThread()
        {
            m_Logger.LogDebug("Thread Started");
            while (true)
            {
                State = UploaderState.Idle;
                ProgDelegate.ArchProgUpdate(m_Id, 0, 0, 0);
                // StopUploader sets the flag before the event, so the flag is seen when this wait
                // returns. A stop requested during a send leaves the event signaled, so the loop
                // ends right after that send reports.
                m_SyncEvent.WaitOne();
                if (m_Stop)
                {
                    break;
                }
                State = UploaderState.Busy;
                ProgDelegate.ArchProgUpdate(m_Id, 0, 0, 1);

                GenericResponse errorResp;
                try
                {
                    // A WebException, such as one from GetResponse on an HTTP error status, maps
                    // to UPLOAD_ERROR. Anything else, including the stop exception from SendArch,
                    // maps to SYSTEM_ERROR.
                    errorResp = this.SendArch();
                }
                catch (WebException e)
                {
                    errorResp = new GenericResponse();
                    errorResp.Error = ErrorCodes.UPLOAD_ERROR;
                    errorResp.Status = "Error";
                    errorResp.ErrorMessage = String.Format("{0}", e);
                }
                catch (Exception ee)
                {
                    errorResp = new GenericResponse();
                    errorResp.Error = ErrorCodes.SYSTEM_ERROR;
                    errorResp.Status = "Error";
                    errorResp.ErrorMessage = String.Format("{0}", ee);
                }
                // Each processed item ends here with a response, whether it failed or not.
                OnSendCompleted(m_UploadItem, errorResp);
            }
            m_Logger.LogDebug("Thread ending");
            State = UploaderState.Finished;
        }

        public GenericResponse SendArch()
        {
            m_LastUrl = String.Format("{0}{1}?ID_BACKUPSUB={2}", m_BaseAddress, BaseAddresses.Bw.SendArchive, m_UploadItem.SubSessionKey);
            Uri uri = new Uri(m_LastUrl);
            // The boundary is "imwc" plus the current tick count in hex, so it differs between
            // uploads.
            String boundary = String.Format("imwc{0}", DateTime.Now.Ticks.ToString("x"));
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);
            request.Headers.Add("Authorization", m_AuthToken);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            request.CookieContainer = m_CookieContainer;
            // A value of -1 disables the timeout. With write buffering off, the body streams
            // straight out, so ContentLength must be set before GetRequestStream.
            request.Timeout = -1;
            request.AllowWriteStreamBuffering = false;

            StringBuilder ctb = new StringBuilder();
            ctb.AppendFormat("--{0}\r\n", boundary);
            ctb.AppendFormat("Content-Disposition: form-data; name=\"tba\"; filename=\"{0}\"\r\n", Path.GetFileName(m_UploadItem.ArchName));
            ctb.Append("Content-Type: application/octet-stream");
            ctb.Append("\r\n");
            ctb.Append("\r\n");
            Byte[] byteHeader = Encoding.UTF8.GetBytes(ctb.ToString());

            Byte[] byteTrailer = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            int nBytes = 0;
            Stream st = null;

            long totalLength;
            int speed;

            using (FileStream fs = new FileStream(m_UploadItem.ArchName, FileMode.Open, FileAccess.Read))
            {
                // The length counts the multipart header, the file bytes and the trailer, and must
                // equal what is actually written.
                totalLength = byteHeader.Length + fs.Length + byteTrailer.Length;
                request.ContentLength = totalLength;

                m_UploadItem.ArchSize = fs.Length;
                ProgDelegate.ArchProgUpdate(m_Id, (int)m_UploadItem.ArchSize, 0, 2);

                st = request.GetRequestStream();
                st.Write(byteHeader, 0, byteHeader.Length);

                m_Logger.LogDebug("Will send arch {0}", m_UploadItem.ArchName);

                while ((nBytes = fs.Read(m_Buffer, 0, m_Buffer.Length)) > 0)
                {
                    if (m_Stop)
                    {
                        m_Logger.LogDebug("Stop requested");
                        request.Abort();
                        // The throw ends the send, and UploadThread reports it as SYSTEM_ERROR.
                        throw new Exception("Stop requested");
                    }
                    st.Write(m_Buffer, 0, nBytes);

                    m_UploadItem.NewTransfer = nBytes;
                    m_UploadItem.Transferred += nBytes;
                    ProgDelegate.ArchProgUpdate(m_Id, (int)m_UploadItem.ArchSize, (int)m_UploadItem.Transferred, 2);
                    this.OnSendProgress(m_UploadItem);

                    // The speed is read again for every chunk, so changed speeds or a day/night
                    // boundary take effect in the middle of a file.
                    speed = GetSpeedSetting();
                    if (speed != LastTppSpeed)
                    {
                        m_Logger.LogDebug("Speed changed {0}->{1}", LastTppSpeed, speed);
                        LastTppSpeed = speed;
                        this.ResizeBuffer();
                    }
                    if (speed < 100)
                    {
                        this.CauseDelay(speed);
                    }
                }
            }

            st.Write(byteTrailer, 0, byteTrailer.Length);
            st.Close();

            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            // GetResponse already throws a WebException for error statuses; this check turns any
            // other non-200 code into a plain exception carrying the status text.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                string description = response.StatusDescription;
                response.Close();
                throw new Exception(description);
            }
            Stream instream = response.GetResponseStream();
            StreamReader reader = new StreamReader(instream);
            m_LastResp = reader.ReadToEnd();
            reader.Close();
            instream.Close();
            m_Logger.LogDebug("Sent arch {0}", m_UploadItem.ArchName);
            return JsonConvert.DeserializeObject<GenericResponse>(m_LastResp);
        }

        int GetSpeedSetting()
        {
            if (IsNightTime)
                return NightTppSpeed;
            return PeakTppSpeed;
        }

        void CauseDelay(int speed)
        {
            // Each chunk waits twice the missing percentage, in milliseconds: speed 70 gives
            // (100-70)<<1 = 60 ms, and speed 0 gives 200 ms.
            int nDelay = (100 - speed) << 1;
            if (nDelay != LastDelay)
            {
                LastDelay = nDelay;
                m_Logger.LogDebug("Will be delaying for {0}ms", nDelay);
            }
            Thread.Sleep(nDelay);
        }

        void ResizeBuffer()
        {
            int blockSize = GetSpeedSetting();
            int oldSize = m_Buffer.Length;
            int newSize = oldSize;

            // The chunk size is 2 to the power (speed/10 + 7), using integer division. Speed 100
            // gives 1 << 17 = 131072 bytes, speed 50 gives 1 << 12 = 4096, and speed 0 gives 128.
            blockSize = ((blockSize) / 10) + 7;

            newSize = 1 << blockSize;

            if (oldSize == newSize)
            {
                m_Logger.LogDebug("Not resizing buffer, sizes are same");
                return;
            }

            m_Logger.LogDebug("Resizing buffer from {0} to {1}", oldSize, newSize);
            m_Buffer = new Byte[newSize];
        }
    }
}
