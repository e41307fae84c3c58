//
//  Replacement for the usbGenericHidCommunications library, the USB HID
//  communications DLL that SwUpdateApp embeds and that no package registry
//  serves.  There is no USB here: a device is the instrument stand-in
//  (stubs/PtdInstrument), reached over a loopback TCP port set by the
//  environment variable PTD_HID_PORT (default 5147).  Opening sends the
//  vendor and product ids looked for; only a device with those ids accepts.
//

namespace usbGenericHidCommunications
  {
  using System;
  using System.IO;
  using System.Net;
  using System.Net.Sockets;

  /// <summary>
  /// A USB HID device, found by its vendor and product ids, exchanging 64-byte reports.
  /// </summary>
  public class HidDevice
    {
    /// <summary>
    /// Bytes in one report, either way.
    /// </summary>
    public const int ReportLength = 64;

    private TcpClient _connection;

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Opens the device with these ids, if one is attached.
    /// </summary>
    public HidDevice(int vid, int pid)
      {
      int port;
      if (int.TryParse(Environment.GetEnvironmentVariable("PTD_HID_PORT"), out port) == false)
        {
        port = 5147;
        }
      try
        {
        _connection = new TcpClient();
        _connection.Connect(IPAddress.Loopback, port);
        _connection.ReceiveTimeout = 1000;
        _connection.GetStream().Write(new byte[] { (byte)vid, (byte)(vid >> 8), (byte)pid, (byte)(pid >> 8) }, 0, 4);
        if (_connection.GetStream().ReadByte() != 1)
          {
          Close();
          }
        }
      catch (Exception e) when (e is SocketException || e is IOException)
        {
        Close();
        }
      }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// True while the device is attached.
    /// </summary>
    public bool IsAttached
      {
      get { return _connection != null; }
      }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Sends one report, while attached; false when the device is gone.
    /// </summary>
    public bool WriteReport(byte[] report)
      {
      try
        {
        _connection.GetStream().Write(report, 0, ReportLength);
        return true;
        }
      catch (IOException)
        {
        Close();
        return false;
        }
      }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Waits up to timeout milliseconds for one report, while attached; false when none came.
    /// </summary>
    public bool ReadReport(byte[] report, int timeout)
      {
      try
        {
        _connection.ReceiveTimeout = timeout;
        int count = 0;
        while (count < ReportLength)
          {
          int read = _connection.GetStream().Read(report, count, ReportLength - count);
          if (read == 0)
            {
            throw new IOException("Device detached.");
            }
          count += read;
          }
        return true;
        }
      catch (IOException)
        {
        Close();
        return false;
        }
      }

    // ---------------------------------------------------------------------------

    private void Close()
      {
      if (_connection != null)
        {
        _connection.Close();
        _connection = null;
        }
      }
    }
  }
