using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Telmetra.Data.WebApi;

namespace Telmetra.Lib
{
    /// <summary>
    /// What the dedupe templates are chosen by: the operating system and the installed programs,
    /// each named as the server names its templates.
    /// </summary>
    public static class Detector
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public static Template GetOsInfo()
        {
            return new Template { Name = Environment.OSVersion.VersionString };
        }

        /// <summary>
        /// One template per program that the system lists as installed (the display names under
        /// the Uninstall key); none where the key is missing.
        /// </summary>
        public static List<Template> ListSoftwareTemplates()
        {
            var templates = new List<Template>();
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                if (uninstall == null)
                    return templates;

                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey program = uninstall.OpenSubKey(name))
                    {
                        string displayName = program?.GetValue("DisplayName") as string;
                        if (!String.IsNullOrEmpty(displayName))
                            templates.Add(new Template { Name = displayName });
                    }
                }
            }
            return templates;
        }
    }
}
