//
//  Stand-in for PTD's instrument, a device that is not here; not part of the
//  product.  Its serial side is a pseudo-terminal linked in /dev/serial/by-id
//  under a PTD name, as udev links a USB serial instrument; it answers "#40:"
//  (model), "#60:" (serial number) and "#20:" (software version).  "#10:"
//  drops the serial side and starts its USB HID bootloader, played on the
//  loopback TCP port that stubs/usbGenericHidCommunications reaches
//  (PTD_HID_PORT, default 5147): it answers version queries, erases and
//  writes its two flash memories, and keeps each memory's contents as Intel
//  HEX in a file of its memory folder (pic_flash.hex, dsp_flash.hex).
//  It ends at the end of its input (Ctrl-D) or on Ctrl-C, removing its link.
//
//  mono PtdInstrument.exe [--model DCC-1448] [--serial 000123] [--version v1_20]
//    [--bootloader-version 1.02] [--memory FOLDER] [--bootloader]
//  (--bootloader: start in bootloader mode, with no serial side.)
//

namespace PtdInstrument
  {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using System.Net.Sockets;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Threading;

  static class Program
    {
    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;
    private const int BOOTLOADER_VID = 0x04D8;
    private const int BOOTLOADER_PID = 0x3C;
    private const int REPORT_LENGTH = 64;
    private static readonly string[] MemoryFileNames = { "pic_flash.hex", "dsp_flash.hex" };

    private static Dictionary<string, string> _options = new Dictionary<string, string>
      {
      { "--model", "DCC-1448" }, { "--serial", "000123" }, { "--version", "v1_20" },
      { "--bootloader-version", "1.02" }, { "--memory", AppDomain.CurrentDomain.BaseDirectory },
      };
    private static SortedDictionary<uint, byte>[] _memories = { new SortedDictionary<uint, byte>(), new SortedDictionary<uint, byte>() };
    private static string _link;

    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern int read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] private static extern int write(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] private static extern int symlink(string target, string link);
    [DllImport("libc")] private static extern int unlink(string path);

    // ---------------------------------------------------------------------------

    static void Main(string[] args)
      {
      bool bootloader = false;
      for (int i = 0; i < args.Length; i++)
        {
        if (args[i] == "--bootloader")
          {
          bootloader = true;
          }
        else
          {
          _options[args[i]] = args[++i];
          }
        }
      Console.CancelKeyPress += (sender, e) => removeLink();
      new Thread(() =>
        {
        while (Console.In.Read() >= 0)
          {
          }
        removeLink();
        Environment.Exit(0);
        }) { IsBackground = true }.Start();

      if (bootloader == false)
        {
        runSerialSide();
        }
      runBootloader();
      }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Answers the serial protocol until "#10:".
    /// </summary>
    private static void runSerialSide()
      {
      int master = posix_openpt(O_RDWR | O_NOCTTY);
      grantpt(master);
      unlockpt(master);
      string slave = Marshal.PtrToStringAnsi(ptsname(master));
      int slaveHeld = open(slave, O_RDWR | O_NOCTTY); // keeps the master readable between the program's sessions
      Directory.CreateDirectory("/dev/serial/by-id");
      _link = "/dev/serial/by-id/usb-PTD_" + _options["--model"] + "_" + _options["--serial"] + "-if00";
      unlink(_link);
      symlink(slave, _link);
      Console.WriteLine("Serial side: " + _link + " -> " + slave);

      Dictionary<string, string> answers = new Dictionary<string, string>
        {
        { "#40", _options["--model"] }, { "#60", _options["--serial"] }, { "#20", _options["--version"] },
        };
      StringBuilder command = new StringBuilder();
      byte[] received = new byte[1];
      while (read(master, received, (IntPtr)1) == 1)
        {
        if (received[0] != ':')
          {
          command.Append((char)received[0]);
          continue;
          }
        string name = command.ToString();
        name = name.Substring(Math.Max(0, name.Length - 3));
        command.Clear();
        if (name == "#10")
          {
          break;
          }
        if (answers.ContainsKey(name))
          {
          byte[] answer = Encoding.ASCII.GetBytes(name + "=" + answers[name] + ":");
          write(master, answer, (IntPtr)answer.Length);
          }
        }
      removeLink();
      close(slaveHeld);
      close(master);
      }

    // ---------------------------------------------------------------------------

    private static void removeLink()
      {
      if (_link != null)
        {
        unlink(_link);
        _link = null;
        }
      }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Plays the USB HID bootloader: each connection that asks for its ids is served.
    /// </summary>
    private static void runBootloader()
      {
      int port;
      if (int.TryParse(Environment.GetEnvironmentVariable("PTD_HID_PORT"), out port) == false)
        {
        port = 5147;
        }
      for (int memory = 0; memory < _memories.Length; memory++)
        {
        save(memory);
        }
      TcpListener listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      Console.WriteLine("Bootloader on port " + port);
      while (true)
        {
        TcpClient client = listener.AcceptTcpClient();
        new Thread(() => serve(client)) { IsBackground = true }.Start();
        }
      }

    // ---------------------------------------------------------------------------

    private static void serve(TcpClient client)
      {
      using (NetworkStream stream = client.GetStream())
        {
        byte[] ids = new byte[4];
        if ((readAll(stream, ids) == false) ||
            ((ids[0] | ids[1] << 8) != BOOTLOADER_VID) || ((ids[2] | ids[3] << 8) != BOOTLOADER_PID))
          {
          return;
          }
        stream.WriteByte(1);
        byte[] report = new byte[REPORT_LENGTH];
        while (readAll(stream, report))
          {
          byte[] reply = new byte[REPORT_LENGTH];
          reply[0] = report[0];
          lock (_memories)
            {
            reply[1] = execute(report, reply);
            }
          stream.Write(reply, 0, REPORT_LENGTH);
          }
        }
      }

    // ---------------------------------------------------------------------------

    private static bool readAll(NetworkStream stream, byte[] buffer)
      {
      try
        {
        for (int count = 0, read; count < buffer.Length; count += read)
          {
          read = stream.Read(buffer, count, buffer.Length - count);
          if (read == 0)
            {
            return false;
            }
          }
        return true;
        }
      catch (IOException)
        {
        return false;
        }
      }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Carries out one command (1 version, 2 erase, 3 write; memory 1 PIC, 2 DSP);
    /// returns its status, 0 when done.
    /// </summary>
    private static byte execute(byte[] report, byte[] reply)
      {
      int memory = report[1] - 1;
      if (report[0] == 1)
        {
        byte[] version = Encoding.ASCII.GetBytes(_options["--bootloader-version"]);
        reply[2] = (byte)version.Length;
        version.CopyTo(reply, 3);
        return 0;
        }
      if ((memory < 0) || (memory >= _memories.Length) || (report[0] < 2) || (report[0] > 3) || (report[6] > REPORT_LENGTH - 7))
        {
        return 1;
        }
      if (report[0] == 2)
        {
        _memories[memory].Clear();
        Console.WriteLine("Erased " + MemoryFileNames[memory]);
        }
      else
        {
        uint address = BitConverter.ToUInt32(report, 2);
        for (int i = 0; i < report[6]; i++)
          {
          _memories[memory][address + (uint)i] = report[7 + i];
          }
        }
      save(memory);
      return 0;
      }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Writes a memory as Intel HEX: runs of up to 16 bytes, an extended
    /// linear address record before each run in a new 64 KiB segment.
    /// </summary>
    private static void save(int memory)
      {
      StringBuilder hex = new StringBuilder();
      List<byte> run = new List<byte>();
      uint start = 0;
      long segment = -1;
      foreach (KeyValuePair<uint, byte> cell in _memories[memory])
        {
        if ((run.Count > 0) && ((cell.Key != start + run.Count) || (run.Count == 16) || (cell.Key >> 16 != start >> 16)))
          {
          appendRecord(hex, 0, start, run.ToArray());
          run.Clear();
          }
        if (run.Count == 0)
          {
          start = cell.Key;
          if (start >> 16 != segment)
            {
            segment = start >> 16;
            appendRecord(hex, 4, 0, new byte[] { (byte)(segment >> 8), (byte)segment });
            }
          }
        run.Add(cell.Value);
        }
      if (run.Count > 0)
        {
        appendRecord(hex, 0, start, run.ToArray());
        }
      appendRecord(hex, 1, 0, new byte[0]);
      File.WriteAllText(Path.Combine(_options["--memory"], MemoryFileNames[memory]), hex.ToString());
      }

    // ---------------------------------------------------------------------------

    private static void appendRecord(StringBuilder hex, byte type, uint address, byte[] data)
      {
      List<byte> record = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, type };
      record.AddRange(data);
      byte sum = 0;
      record.ForEach(b => sum += b);
      record.Add((byte)-sum);
      hex.Append(':').Append(BitConverter.ToString(record.ToArray()).Replace("-", "")).Append('\n');
      }
    }
  }
