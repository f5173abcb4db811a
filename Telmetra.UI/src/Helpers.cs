/*
 * Collects BIOS, CPU, first-disk and OS details through WMI queries into a MachineRegistrationReq.
 * Adds machine name, OS version numbers and a server flag from the environment. Any failure is
 * rethrown with its message, source and stack trace.
 */
using System;
using System.Linq;
using System.Management;
using Telmetra.Data.WebApi;
using Telmetra.Lib;
using IO = System.IO;

namespace Telmetra.UI
{
	class Helpers
	{
		internal static MachineRegistrationReq PrepareRegInfo()
		{
			var req = new MachineRegistrationReq();

			try
			{
				ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");
				ManagementObjectCollection moc = mos.Get();

				// If several BIOS objects are returned, the last one's values are kept; a null
				// serial becomes "Unknown".
				foreach (ManagementObject mo in moc)
				{
					var serial = mo.GetPropertyValue("SerialNumber");
					if (serial != null)
					{
						req.BiosSerial = serial.ToString();
					}
					else
					{
						req.BiosSerial = "Unknown";
					}

					req.BiosName = mo.GetPropertyValue("Manufacturer").ToString();
					req.BiosVersion = mo.GetPropertyValue("Version").ToString();
				}

				mos = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
				moc = mos.Get();

				// With several processor objects, the values of the last one win.
				foreach (ManagementObject mo in moc)
				{
					req.CpuName = mo.GetPropertyValue("Name").ToString();
					req.CpuId = mo.GetPropertyValue("ProcessorId").ToString();
				}

				try
				{
					mos = new ManagementObjectSearcher(@"SELECT * FROM Win32_DiskDrive");
					moc = mos.Get();
					foreach (ManagementObject mo in moc)
					{
						var deviceID = mo.GetPropertyValue("DeviceID").ToString();
						// Only the first physical drive is used; if none matches, the disk fields
						// stay unset.
						if (deviceID == @"\\.\PHYSICALDRIVE0")
						{
							req.HDDMake = mo.GetPropertyValue("Model").ToString();
							req.HDDSerial = mo.GetPropertyValue("SerialNumber").ToString();
							break;
						}
					}
				}
				catch (Exception)
				{
					// Because it uses the current tick count, this fallback differs on every call,
					// and the same value fills both disk fields.
					req.HDDMake = string.Format("Unknown_{0}", DateTime.Now.Ticks);
					req.HDDSerial = req.HDDMake;
				}

				try
				{
					// ProductType comes from the first OS object, boxed as uint, so it is unboxed
					// before the cast to int.
					var productType = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().OfType<ManagementObject>().Select(o => (uint)o.GetPropertyValue("ProductType")).First();
					req.ProductType = (int)productType;
				}
				catch (Exception e)
				{
					throw new Exception("Failed to get Win32_OperatingSystem object", e);
				}

				req.MachineName = Environment.MachineName;
				req.OSBuild = Environment.OSVersion.Version.Build;
				req.OSMajor = Environment.OSVersion.Version.Major;
				req.OSMinor = Environment.OSVersion.Version.Minor;
				req.PlatformId = (int)Environment.OSVersion.Platform;
				req.IsServer = Utilities.IsServer() ? 1 : 0;
			}
			catch (Exception e)
			{
				// The outer catch also wraps the inner exceptions, such as the
				// Win32_OperatingSystem one, adding source and stack text.
				var mes = string.Format("{0}\nSource: {1}\nStack: {2}", e.Message, e.Source, e.StackTrace);
				throw new Exception(mes, e);
			}
			return req;
		}
	}
}
