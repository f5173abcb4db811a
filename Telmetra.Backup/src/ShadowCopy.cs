/*
 * Creates Windows Volume Shadow Copy snapshots of the given volumes through WMI, records one per
 * volume, and later deletes them with vssadmin. CreateShadowCopies must run before GetDeviceName
 * or DeleteShadowCopies, because it creates the dictionary they read. GetDeviceName then maps a
 * volume to its snapshot's device path, or returns null when no snapshot was made.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Telmetra.Backup
{
  class ShadowCopy
  {
    public string OriginalVolume;
    public string SetId;
    public string Id;
    public string DeviceName;
    public bool Deleted;
  }

  class VssHelper
  {
    private List<String> m_Volumes;
    private Dictionary<String, ShadowCopy> m_ShadowCopies;

    public VssHelper()
    {
      m_Volumes = null;
      m_ShadowCopies = null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool CreateShadowCopies(List<String> vols)
    {
      m_Volumes = vols;
      m_ShadowCopies = new Dictionary<string, ShadowCopy>();

      try
      {
        ManagementClass mngClass = new ManagementClass("Win32_ShadowCopy");
        foreach (String s in m_Volumes)
        {
          // Create a shadow copy of this volume
          ManagementBaseObject inParams = mngClass.GetMethodParameters("Create");
          inParams["Volume"] = s;
          inParams["Context"] = "ClientAccessible";
          ManagementBaseObject outParams = mngClass.InvokeMethod("Create", inParams, null);
          // A volume whose Create call returns non-zero gets no entry, yet the method still
          // returns true; a caller sees the gap only when GetDeviceName returns null for it.
          if ((UInt32)outParams["ReturnValue"] == 0)
          {
            ShadowCopy sc = new ShadowCopy();
            sc.Id = outParams["ShadowID"].ToString();
            sc.OriginalVolume = s;
            m_ShadowCopies[s] = sc;
          }
        }
      }
      catch (ManagementException e)
      {
        Console.WriteLine("An error occurred while trying to execute the WMI method:\n{0}", e);
        return false;
      }
      catch (Exception e)
      {
        Console.WriteLine("Exception:\n{0}", e);
        return false;
      }

      // Get the device names
      foreach (var shadow in (new ManagementObjectSearcher("SELECT * FROM Win32_ShadowCopy")).Get())
      {
        String id = shadow["ID"].ToString();
        
        foreach (var entry in m_ShadowCopies)
        {
          if (entry.Value.Id == id)
          {
            entry.Value.DeviceName = shadow["DeviceObject"].ToString();
            entry.Value.SetId = shadow["SetID"].ToString();
            break;
          }
        }
      }

      return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool DeleteShadowCopies()
    {
      // Keys are collected here and removed after the loop, because removing from a Dictionary
      // while enumerating it throws.
      List<String> done = new List<string>();
      foreach (var entry in m_ShadowCopies)
      {
        // Delete this copy
        try
        {
          ProcessStartInfo info = new ProcessStartInfo("vssadmin.exe");
          info.Arguments = String.Format("delete shadows /shadow={0} /quiet", entry.Value.Id);
          info.CreateNoWindow = true;
          using (Process p = Process.Start(info))
          {
            p.WaitForExit();
          }
          done.Add(entry.Key);
          entry.Value.Deleted = true;
        }
        catch (Exception)
        {

        }
      }

      // Now remove deleted copies
      foreach (var one in done)
      {
        m_ShadowCopies.Remove(one);
      }

      return true;
    }

    public string GetDeviceName(String volume)
    {
      if (m_ShadowCopies.ContainsKey(volume))
      {
        return m_ShadowCopies[volume].DeviceName;
      }

      return null;
    }
  }
}
