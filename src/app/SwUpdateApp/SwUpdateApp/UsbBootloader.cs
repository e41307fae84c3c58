//
//  UsbBootloader.cs speaks to the instrument's USB HID bootloader: it reads
//  the bootloader's version, erases the instrument's flash memories and
//  downloads Intel HEX firmware images into them, in 64-byte reports that
//  the device answers one by one.
//

namespace SwUpdateApp
  {
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Text;
  using System.Windows.Forms;
  using usbGenericHidCommunications;

  /// <summary>
  /// The instrument's USB HID bootloader.
  /// </summary>
  public class UsbBootloader
    {
    /// <summary>
    /// The instrument's flash memories.
    /// </summary>
    public enum FlashMemory
      {
      PIC_FLASH = 1,
      DSP_FLASH = 2,
      }

    /// <summary>
    /// Bootloader commands, the first byte of a report; the device echoes it,
    /// followed by a status byte (0 when done).
    /// </summary>
    public enum UsbBootloaderCommand
      {
      QUERY_VERSION = 1,
      ERASE_FLASH = 2,
      WRITE_FLASH = 3,
      }

    // A report: command, memory, address (4 bytes, little endian), data length, data.
    private const int ADDRESS_OFFSET = 2;
    private const int LENGTH_OFFSET = 6;
    private const int DATA_OFFSET = 7;
    /// <summary>
    /// ReportLength less the 7 header bytes. With 64-byte reports a chunk holds at most 57 data
    /// bytes.
    /// </summary>
    private const int MAX_DATA_LENGTH = HidDevice.ReportLength - DATA_OFFSET;

    private const int REPLY_TIMEOUT = 1000;
    private const int ERASE_TIMEOUT = 10000;

    private const byte DATA_RECORD = 0x00;
    private const byte END_OF_FILE_RECORD = 0x01;
    private const byte EXTENDED_LINEAR_ADDRESS_RECORD = 0x04;

    private HidDevice _device;

    //---------------------------------------------------------------------------

    /// <summary>
    /// Opens the bootloader with these USB ids, if one is attached.
    /// </summary>
    public UsbBootloader(int vid, int pid)
      {
      _device = new HidDevice(vid, pid);
      }

    //---------------------------------------------------------------------------

    /// <summary>
    /// True while the bootloader is attached.
    /// </summary>
    public bool IsDeviceConnected()
      {
      return _device.IsAttached;
      }

    //---------------------------------------------------------------------------

    /// <summary>
    /// The bootloader's own version, "unknown" when it does not answer.
    /// </summary>
    public string GetBootloaderVersion()
      {
      byte[] reply = transfer(newReport(UsbBootloaderCommand.QUERY_VERSION, 0), REPLY_TIMEOUT);
      // reply[0] echoes the command and reply[1] is the status. The version's length is in
      // reply[2] and its text starts at reply[3].
      return (reply == null) ? "unknown" : Encoding.ASCII.GetString(reply, 3, reply[2]);
      }

    //---------------------------------------------------------------------------

    /// <summary>
    /// Sends a command for a memory and waits up to timeout milliseconds for
    /// the device to report it done.
    /// </summary>
    public bool SendCommand(UsbBootloaderCommand command, FlashMemory memory, int timeout)
      {
      // Any status other than 0 counts as failure, the same as no answer.
      return transfer(newReport(command, (int)memory), timeout) != null;
      }

    //---------------------------------------------------------------------------

    /// <summary>
    /// Erases a memory and writes the embedded Intel HEX image resourceName
    /// into it.  False for a missing or malformed image or a device that
    /// does not answer.
    /// </summary>
    public bool DownloadHexFile(string resourceName, FlashMemory memory, ProgressBar progressBar, TextBox statusBox)
      {
      List<KeyValuePair<uint, byte[]>> records = null;
      // GetManifestResourceStream gives null for a name not in the assembly. Records then stays
      // null, so a missing image is reported the same way as a malformed one.
      using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
        {
        if (stream != null)
          {
          records = ReadHexRecords(new StreamReader(stream));
          }
        }
      if (records == null)
        {
        statusBox.AppendText("Invalid firmware image " + resourceName + ".\n");
        return false;
        }

      statusBox.AppendText("Erasing " + memory + ".\n");
      statusBox.Update();
      // The whole image is parsed before anything is erased. A bad image therefore leaves the
      // flash untouched, and a failed erase stops before any write.
      if (SendCommand(UsbBootloaderCommand.ERASE_FLASH, memory, ERASE_TIMEOUT) == false)
        {
        statusBox.AppendText("Erase failed.\n");
        return false;
        }

      statusBox.AppendText("Writing " + memory + ".\n");
      progressBar.Minimum = 0;
      // Progress counts HEX records, not reports, so one step may stand for several reports.
      progressBar.Maximum = records.Count;
      progressBar.Value = 0;
      foreach (KeyValuePair<uint, byte[]> record in records)
        {
        // Long records are split into chunks. A 100-byte record at 0x1000 goes as 57 bytes at
        // 0x1000, then 43 bytes at 0x1039. A record with no data sends no report.
        for (int offset = 0; offset < record.Value.Length; offset += MAX_DATA_LENGTH)
          {
          int length = Math.Min(MAX_DATA_LENGTH, record.Value.Length - offset);
          byte[] report = newReport(UsbBootloaderCommand.WRITE_FLASH, (int)memory);
          // Each chunk carries its own address: the record address plus the chunk's offset into
          // it.
          BitConverter.GetBytes(record.Key + (uint)offset).CopyTo(report, ADDRESS_OFFSET);
          report[LENGTH_OFFSET] = (byte)length;
          Array.Copy(record.Value, offset, report, DATA_OFFSET, length);
          if (transfer(report, REPLY_TIMEOUT) == null)
            {
            statusBox.AppendText(String.Format("Write failed at 0x{0:X8}.\n", record.Key + offset));
            return false;
            }
          }
        progressBar.Increment(1);
        progressBar.Update();
        }
      statusBox.AppendText(memory + " written.\n");
      return true;
      }

    //---------------------------------------------------------------------------

    /// <summary>
    /// Reads an Intel HEX image: the data records, each with its full address.
    /// Null when a record is malformed, its checksum is wrong or the
    /// end-of-file record is missing.
    /// </summary>
    internal static List<KeyValuePair<uint, byte[]>> ReadHexRecords(TextReader reader)
      {
      List<KeyValuePair<uint, byte[]>> records = new List<KeyValuePair<uint, byte[]>>();
      uint upperAddress = 0;
      string line;
      while ((line = reader.ReadLine()) != null)
        {
        // Trim also strips the carriage return of CRLF files. Blank lines are skipped.
        line = line.Trim();
        if (line.Length == 0)
          {
          continue;
          }
        // A line is ':' followed by whole bytes, so its length is odd. It holds at least count,
        // two address bytes, type and checksum, which is 1 + 5 × 2 = 11 characters.
        if ((line[0] != ':') || (line.Length % 2 == 0) || (line.Length < 11))
          {
          return null;
          }

        // byte count, address (2 bytes), record type, data, checksum
        byte[] bytes = new byte[line.Length / 2];
        // Bytes are summed modulo 256 including the checksum byte, so a correct record sums to 0.
        byte sum = 0;
        for (int i = 0; i < bytes.Length; i++)
          {
          if (byte.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]) == false)
            {
            return null;
            }
          sum += bytes[i];
          }
        // The count byte must equal the bytes left after the 4 header bytes and the checksum. An
        // extended linear address record must carry exactly 2 bytes.
        if ((bytes[0] != bytes.Length - 5) || (sum != 0) ||
            ((bytes[3] == EXTENDED_LINEAR_ADDRESS_RECORD) && (bytes[0] != 2)))
          {
          return null;
          }

        byte[] data = new byte[bytes[0]];
        Array.Copy(bytes, 4, data, 0, data.Length);
        // Record types other than these three pass the checks above and are then ignored.
        switch (bytes[3])
          {
          case DATA_RECORD:
            // Upper bits 0x1D00 with record address 0x0010 give 0x1D000010.
            records.Add(new KeyValuePair<uint, byte[]>((upperAddress << 16) | (uint)(bytes[1] << 8 | bytes[2]), data));
            break;
          case END_OF_FILE_RECORD:
            // Anything after the end-of-file record is never read.
            return records;
          case EXTENDED_LINEAR_ADDRESS_RECORD:
            // This applies only to the data records that follow, until the next such record.
            upperAddress = (uint)(data[0] << 8 | data[1]);
            break;
          }
        }
      // Input ended without an end-of-file record, so it is null even if data records were read.
      return null;
      }

    //---------------------------------------------------------------------------

    private static byte[] newReport(UsbBootloaderCommand command, int memory)
      {
      byte[] report = new byte[HidDevice.ReportLength];
      report[0] = (byte)command;
      report[1] = (byte)memory;
      return report;
      }

    //---------------------------------------------------------------------------

    /// <summary>
    /// Sends a report and returns the device's reply, or null when it did not
    /// answer or did not report the command done.
    /// </summary>
    private byte[] transfer(byte[] report, int timeout)
      {
      byte[] reply = new byte[HidDevice.ReportLength];
      // Short-circuits: nothing is written while detached, and nothing is read when the write
      // failed. The reply must echo this command with status 0.
      if (_device.IsAttached && _device.WriteReport(report) && _device.ReadReport(reply, timeout) &&
          (reply[0] == report[0]) && (reply[1] == 0))
        {
        return reply;
        }
      return null;
      }
    }
  }
