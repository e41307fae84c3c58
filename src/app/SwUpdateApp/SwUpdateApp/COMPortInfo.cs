//
//  COMPortInfo.cs lists the serial ports the system knows, each with the
//  system's own description of the device behind it.
//

namespace SwUpdateApp
  {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Management;
  using System.Text.RegularExpressions;

  /// <summary>
  /// A serial port and the description of its device.
  /// </summary>
  public class COMPortInfo
    {
    private const string SerialByIdFolder = "/dev/serial/by-id";

    /// <summary>
    /// The name that opens the port.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// The system's description of the port's device.
    /// </summary>
    public string Description { get; private set; }

    //---------------------------------------------------------------------------

    /// <summary>
    /// The serial ports: on Windows from the Plug and Play devices whose
    /// caption names a port "(COMn)"; elsewhere from udev's links in
    /// /dev/serial/by-id, named bus-vendor_model_serial-ifNN, each described
    /// by its link's name less the bus.
    /// </summary>
    public static COMPortInfo[] GetCOMPortsInfo()
      {
      List<COMPortInfo> ports = new List<COMPortInfo>();
      if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
        addWindowsPorts(ports);
        }
      else if (Directory.Exists(SerialByIdFolder))
        {
        foreach (string link in Directory.GetFiles(SerialByIdFolder))
          {
          string linkName = Path.GetFileName(link);
          ports.Add(new COMPortInfo { Name = link, Description = linkName.Substring(linkName.IndexOf('-') + 1) });
          }
        }
      return ports.ToArray();
      }

    //---------------------------------------------------------------------------

    private static void addWindowsPorts(List<COMPortInfo> ports)
      {
      using (ManagementObjectSearcher searcher =
        new ManagementObjectSearcher("SELECT Caption FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'"))
        {
        foreach (ManagementBaseObject device in searcher.Get())
          {
          string caption = (string)device["Caption"];
          Match port = Regex.Match(caption, @"\((COM\d+)\)");
          if (port.Success)
            {
            ports.Add(new COMPortInfo { Name = port.Groups[1].Value, Description = caption });
            }
          }
        }
      }
    }
  }
