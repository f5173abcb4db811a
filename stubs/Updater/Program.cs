// Stand-in for the updater service that the Telmetra service registers with.
// A console program that hosts the updater's IControl (Telmetra.Data.nisUpdate.IPC) over WCF
// NetTcp at the address that Telmetra.Data.nisUpdate.IPC.Client calls, on 127.0.0.1 only. It
// keeps the registered software in <folder>/software.json (folder = first argument, or the
// current directory) and logs every call to the console. It updates nothing.
// Run: mono bin/Updater.exe [folder]; Ctrl+C or SIGTERM ends it.
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Newtonsoft.Json;
using Telmetra.Data.nisUpdate.IPC;

namespace Telmetra.Stubs.Updater
{
    public class Software
    {
        public string Id;
        public string Name;
        public int Arch;
        public string Version;
        public string InstallPath;
    }

    public class SoftwareList : IControl
    {
        readonly string m_File;
        readonly object m_Lock = new object();

        public SoftwareList(string folder)
        {
            m_File = Path.Combine(folder, "software.json");
        }

        public void RegisterSoftware(string id, string name, int arch, string version, string installPath)
        {
            Console.WriteLine("{0:u} RegisterSoftware {1} \"{2}\" arch {3} version {4} at {5}", DateTime.UtcNow, id, name, arch, version, installPath);
            Update(list => list[id] = new Software { Id = id, Name = name, Arch = arch, Version = version, InstallPath = installPath });
        }

        public void RemoveSoftware(string id)
        {
            Console.WriteLine("{0:u} RemoveSoftware {1}", DateTime.UtcNow, id);
            Update(list => list.Remove(id));
        }

        void Update(Action<Dictionary<string, Software>> change)
        {
            lock (m_Lock)
            {
                var list = File.Exists(m_File)
                    ? JsonConvert.DeserializeObject<Dictionary<string, Software>>(File.ReadAllText(m_File))
                    : new Dictionary<string, Software>();
                change(list);
                File.WriteAllText(m_File + ".tmp", JsonConvert.SerializeObject(list, Formatting.Indented));
                if (File.Exists(m_File))
                    File.Delete(m_File);
                File.Move(m_File + ".tmp", m_File);
            }
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            Directory.CreateDirectory(folder);

            var host = new ServiceHost(new SoftwareList(folder));
            // A given instance needs InstanceContextMode.Single on the host (Mono reads it there).
            var behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            if (behavior == null)
            {
                behavior = new ServiceBehaviorAttribute();
                host.Description.Behaviors.Add(behavior);
            }
            behavior.InstanceContextMode = InstanceContextMode.Single;
            host.AddServiceEndpoint(typeof(IControl), Telmetra.Data.IPC.Server.CreateBinding(), Client.Address);
            try
            {
                host.Open();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Updater: cannot listen at {0}: {1}", Client.Address, e.Message);
                return 1;
            }
            Console.WriteLine("Updater listening at {0}, registrations in {1}", Client.Address, Path.Combine(folder, "software.json"));

            // Every call is saved at once, so the process may end at any time.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
