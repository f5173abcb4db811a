// Stand-in for the backup cloud servers that Telmetra calls: auth01.backup.example (registration,
// licence, backup server list, server time), auth01.example (server time), bw01.backup.example
// (machine status, settings, backup sessions, snapshot, logs), the upload server that
// BackupServers names (bw01.backup.example again, for UploadTBA and DoneSubSession) and
// rw01.backup.example (the restore: fs.db, restore sessions, the parts of files; Restore.cs).
// setup.sh maps every name to 127.0.0.1, so one HttpListener on https://*:443/ serves them all.
// The same listener answers plain HTTP on port 80 for www.vendor.example, whose only call is
// GET /client/version.txt (the window's new-version check).
// The licence always refuses: Authenticate, FixSession, CommitSession and GetLicenseInfo answer
// ExpiredLicense, so it issues no token. Every other call except Register and ServerTime takes any
// non-empty Authorization header as the token, and each token is a machine of its own.
// Replies are JSON (Newtonsoft, PascalCase) with HTTP 200, or a file's bytes; a missing token
// gets 401, an unknown path or part 404. State lives in files under the data folder (first argument, else $BACKUPCLOUD_DATA,
// else /tmp/backupcloud); see Calls.cs for the layout.
// Run: mono bin/BackupCloud.exe [data folder] (as root, after setup.sh); SIGTERM or Ctrl+C ends it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Telmetra.Data.WebApi;

namespace Telmetra.Stubs.BackupCloud
{
    /// <summary>
    /// One request: its context and token.
    /// </summary>
    public class Call
    {
        public HttpListenerContext Context;
        public string Token;
        /// <summary>
        /// The HTTP status of the reply, which a handler may set.
        /// </summary>
        public int Status = 200;

        public HttpListenerRequest Request { get { return Context.Request; } }

        /// <summary>
        /// The JSON body; an empty body gives a new T.
        /// </summary>
        public T Body<T>() where T : new()
        {
            // Left open: Serve reads what is left of it.
            using (var reader = new StreamReader(Request.InputStream, Encoding.UTF8, false, 4096, true))
            {
                T body = JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                return body == null ? new T() : body;
            }
        }

        public string MachineDir
        {
            get { return Path.Combine(Program.Data, "machines", Program.MachineKey(Token)); }
        }
    }

    /// <summary>
    /// A reply that is a file's bytes instead of JSON.
    /// </summary>
    public class FileReply
    {
        public string Path;
    }

    public static partial class Program
    {
        public static string Data;

        static int Main(string[] args)
        {
            Data = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("BACKUPCLOUD_DATA");
            if (string.IsNullOrEmpty(Data))
                Data = Path.Combine(Path.GetTempPath(), "backupcloud");
            Directory.CreateDirectory(Data);

            var listener = new HttpListener();
            listener.Prefixes.Add("https://*:443/");
            listener.Prefixes.Add("http://*:80/");
            try
            {
                listener.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot listen on https://*:443/ and http://*:80/: {0}", e.Message);
                return 1;
            }
            Console.WriteLine("BackupCloud on https://*:443/ and http://*:80/, data in {0}", Data);

            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        static void Serve(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            // The parts' paths name the session and the part after the route.
            if (path.StartsWith("/asm/"))
                path = "/asm/";
            var call = new Call { Context = ctx, Token = ctx.Request.Headers["Authorization"] };
            int status = 200;
            object reply;
            try
            {
                Func<Call, object> handler;
                if (!(ctx.Request.IsSecureConnection ? s_Routes : s_PlainRoutes).TryGetValue(path, out handler))
                {
                    status = 404;
                    reply = Fail(ErrorCodes.API_ERROR, "No such call: {0}", path);
                }
                else if (!s_OpenRoutes.Contains(path) && string.IsNullOrEmpty(call.Token))
                {
                    status = 401;
                    reply = Fail(ErrorCodes.UNAUTHORIZED_ACCESS, "No Authorization header");
                }
                else
                {
                    reply = handler(call);
                    status = call.Status;
                }
            }
            catch (Exception e)
            {
                status = 500;
                reply = Fail(ErrorCodes.SYSTEM_ERROR, "{0}", e);
            }

            try
            {
                // What the handler did not read, so that the client's upload is not cut off.
                ctx.Request.InputStream.CopyTo(Stream.Null);
                var response = ctx.Response;
                response.StatusCode = status;
                var file = reply as FileReply;
                if (file != null)
                {
                    response.ContentType = "application/octet-stream";
                    using (var fs = File.OpenRead(file.Path))
                    {
                        response.ContentLength64 = fs.Length;
                        fs.CopyTo(response.OutputStream);
                    }
                }
                else
                {
                    byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                    response.ContentType = "application/json; charset=utf-8";
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
                response.Close();
                var gr = reply as GenericResponse;
                Console.WriteLine("{0:u} {1} {2}{3} -> {4} {5} {6}", DateTime.UtcNow, ctx.Request.HttpMethod, ctx.Request.Url.Host,
                    ctx.Request.Url.PathAndQuery, status, gr?.Status, gr?.Error);
            }
            catch (Exception e)
            {
                Console.WriteLine("{0} {1}: reply failed, {2}", ctx.Request.HttpMethod, path, e.Message);
            }
        }

        /// <summary>
        /// The folder name of the machine that a token stands for.
        /// </summary>
        public static string MachineKey(string token)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(token));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        public static T Ok<T>(T resp) where T : GenericResponse
        {
            resp.Status = "Ok";
            resp.Error = ErrorCodes.SUCCESS;
            return resp;
        }

        public static GenericResponse Ok()
        {
            return Ok(new GenericResponse());
        }

        public static T Fail<T>(T resp, ErrorCodes error, string fmt, params object[] args) where T : GenericResponse
        {
            resp.Status = "Error";
            resp.Error = error;
            resp.ErrorMessage = string.Format(fmt, args);
            return resp;
        }

        public static GenericResponse Fail(ErrorCodes error, string fmt, params object[] args)
        {
            return Fail(new GenericResponse(), error, fmt, args);
        }

        /// <summary>
        /// Saves the one file part of the multipart/form-data body into dir as prefix + the part's
        /// file name (without any Windows or POSIX folder), replacing a file of that name, and
        /// returns its path. The part is written under a temporary name first, so an upload that
        /// is cut off leaves no file.
        /// </summary>
        public static string SavePart(Call c, string dir, string prefix)
        {
            Match bm = Regex.Match(c.Request.ContentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!bm.Success)
                throw new InvalidDataException("Not multipart/form-data");
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + bm.Groups[1].Value);

            var input = new BufferedStream(c.Request.InputStream, 0x10000);
            // The boundary line, then the part's headers up to an empty line.
            string fileName = null;
            string line;
            while ((line = ReadLine(input)) != null && line != "")
            {
                Match fm = Regex.Match(line, "filename=\"?([^\";]*)\"?", RegexOptions.IgnoreCase);
                if (line.StartsWith("Content-Disposition", StringComparison.OrdinalIgnoreCase) && fm.Success)
                    fileName = fm.Groups[1].Value;
            }
            if (line == null || string.IsNullOrEmpty(fileName))
                throw new InvalidDataException("No file part");
            fileName = fileName.Substring(fileName.LastIndexOfAny(new[] { '/', '\\' }) + 1);

            Directory.CreateDirectory(dir);
            string temp = Path.Combine(dir, "." + Guid.NewGuid().ToString("N"));
            try
            {
                using (var fs = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite))
                {
                    input.CopyTo(fs);
                    // The closing delimiter ("\r\n--boundary--\r\n") is cut off the end.
                    long tailStart = Math.Max(0, fs.Length - delimiter.Length - 8);
                    byte[] tail = new byte[fs.Length - tailStart];
                    fs.Position = tailStart;
                    for (int n = 0; n < tail.Length; )
                        n += fs.Read(tail, n, tail.Length - n);
                    int at = LastIndexOf(tail, delimiter);
                    if (at < 0)
                        throw new InvalidDataException("The part has no closing boundary");
                    fs.SetLength(tailStart + at);
                }
                string path = Path.Combine(dir, prefix + fileName);
                File.Delete(path);
                File.Move(temp, path);
                return path;
            }
            finally
            {
                File.Delete(temp);
            }
        }

        static string ReadLine(Stream input)
        {
            var line = new MemoryStream();
            int b;
            while ((b = input.ReadByte()) >= 0 && b != '\n')
                line.WriteByte((byte)b);
            if (b < 0 && line.Length == 0)
                return null;
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }

        static int LastIndexOf(byte[] data, byte[] pattern)
        {
            for (int i = data.Length - pattern.Length; i >= 0; i--)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
