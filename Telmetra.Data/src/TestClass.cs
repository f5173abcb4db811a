/*
 * Collects manual check routines that have no assertions. They partition a list, format a response
 * object into a string, serialize lists to JSON, and write to one logger from ten threads at once.
 * Results are either returned as JSON text or left in local variables.
 */
using System;
using Telmetra.Data.Api;

using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Threading;

namespace Telmetra.Data
{
    public static class TestClass
    {
        public static void SplitTest()
        {
            List<int> l = new List<int>();
            for (int i = 0; i < 100; i++)
            {
                l.Add(i + 1);
            }

            // Splits the values 1 to 100 with the Partition extension. Summing the chunk counts
            // and comparing with 100 shows whether any element was lost or repeated.
            var lists = l.Partition(16).ToList();
            var total = lists.Sum(x => x.Count);
            if (total != l.Count)
            {
                total = l.Count;
            }
        }

        public static void ApiRespStringifyTest()
        {
            var r = new GenericResponse();
            r.Error = ErrorCode.ALREADY_HAVE_TRIAL;
            r.Status = "Error";
            r.ErrorMessage = "This is error message";
            // The {0} placeholder calls r.ToString(), so the message shows how the response
            // renders itself.
            var msg = string.Format("In string {0}", r);
            r.ErrorMessage = msg;
        }


        public static string JsonListTest()
        {
            List<string> l = new List<string>();
            for (int i = 0; i < 10; i++)
            {
                l.Add(Guid.NewGuid().ToString());
            }

            // Serializes ten random GUID strings into a JSON array.
            var json = JsonConvert.SerializeObject(l);

            return json;
        }

        public static string JsonFileRecTest()
        {
           List<RestoreFile> l = new List<RestoreFile>();
            var rf = new RestoreFile();
            rf.Hash = "2A17A3D20C8BA375EAD97797FEA823D3E1A1EF69";
            rf.BinHash = Formaters.StringToHash(rf.Hash);
            rf.Size = 556576;
            l.Add(rf);

            rf = new RestoreFile();
            rf.Hash = "2A17A3D20C8BA375EAD97797FEA823D3E1A1EF70";
            rf.BinHash = Formaters.StringToHash(rf.Hash);
            rf.Size = 200;
            // Only the second record sets Template, so the JSON shows both an unset and a set
            // value.
            rf.Template = 500;
            l.Add(rf);

            var json = JsonConvert.SerializeObject(l);

            return json;
        }

        /// <summary>
        /// Ten threads share one Logger opened at the maximum level. Every thread is joined before
        /// Dispose, so no thread writes after the logger is disposed.
        /// </summary>
        public static void LoggerTest()
        {
            Logger l = new Logger();
            l.Open(@"D:\Temp\LoggerTest.log");
            l.SetLevel(Logger.LogType.Max);


            List<Thread> threads = new List<Thread>();
            // Each lambda passes its own literal id, so reassigning t afterwards does not change
            // what the started thread logs.
            var t = new Thread(() =>
            {
                DoLogging(l, 1);
            });
            threads.Add(t);
            t.Start();


            t = new Thread(() =>
            {
                DoLogging(l, 2);
            });
            threads.Add(t);
            t.Start();


            t = new Thread(() =>
            {
                DoLogging(l, 3);
            });
            threads.Add(t);
            t.Start();


            t = new Thread(() =>
            {
                DoLogging(l, 4);
            });
            threads.Add(t);
            t.Start();


            t = new Thread(() =>
            {
                DoLogging(l, 5);
            });
            threads.Add(t);
            t.Start();


            t = new Thread(() =>
            {
                DoLogging(l, 6);
            });
            threads.Add(t);
            t.Start();


            t = new Thread(() =>
            {
                DoLogging(l, 7);
            });
            threads.Add(t);
            t.Start();


            t = new Thread(() =>
            {
                DoLogging(l, 8);
            });
            threads.Add(t);
            t.Start();


            t = new Thread(() =>
            {
                DoLogging(l, 9);
            });
            threads.Add(t);
            t.Start();


            t = new Thread(() =>
            {
                DoLogging(l, 10);
            });
            threads.Add(t);
            t.Start();

            foreach (var th in threads)
            {
                th.Join();
            }

            l.Dispose();
        }

        private static void DoLogging(Logger l, int id)
        {
            // The delay lets all threads start before any of them logs, so their writes overlap.
            System.Threading.Thread.Sleep(700);
            int hw = id * id;
            // The seed combines the square of the id with the current second, so threads usually
            // get different row counts; numRows runs from 1 to 20. Example: id 3 at second 10
            // gives seed 19.
            var r = new Random(hw + DateTime.Now.Second);
            int numRows = r.Next(20) + 1;

            l.Debug("Thread {0} will add {1} lines", id, numRows);
            for (int i = 0; i < numRows; i++)
            {
                // The row index modulo 4 cycles through Info, Warn, Error and Debug in that order.
                int t = i % 4;

                switch (t)
                {
                    case 0:
                        {
                            l.Info("Thread {0} Line {1}", id, i);
                            break;
                        }

                    case 1:
                        {
                            l.Warn("Thread {0} Line {1}", id, i);
                            break;
                        }

                    case 2:
                        {
                            l.Error("Thread {0} Line {1}", id, i);
                            break;
                        }

                    case 3:
                        {
                            l.Debug("Thread {0} Line {1}", id, i);
                            break;
                        }
                }
            }
        }
    }
}
