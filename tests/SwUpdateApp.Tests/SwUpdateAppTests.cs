//
//  Tests of SwUpdateApp's scan, update and session-end handling, run
//  against the instrument stand-in (stubs/PtdInstrument), with the pty shim
//  preloaded and an X display.
//

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SwUpdateApp.Tests
  {
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using System.Windows.Forms;
  using Microsoft.Win32;
  using Xunit;

  public class SwUpdateAppTests : IDisposable
    {
    private const string SystemImage = "SwUpdateApp.SystemFirmwareImages.SystemFirmware_v1_30.hex";
    private const string DspImage = "SwUpdateApp.SystemFirmwareImages.DspFirmware_v1_30.ldr";
    private const string ErasedMemory = ":00000001FF\n";

    private readonly string _memoryFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private Process _instrument;

    // ---------------------------------------------------------------------------

    private MainForm startInstrumentAndProgram(string arguments, bool stopped = false)
      {
      Directory.CreateDirectory(_memoryFolder);
      string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "PtdInstrument", "PtdInstrument.exe");
      _instrument = Process.Start(new ProcessStartInfo("mono", exe + " --memory " + _memoryFolder + " " + arguments)
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
      _instrument.StandardOutput.ReadLine(); // ready
      if (stopped)
        {
        signal("STOP");
        }
      return new MainForm();
      }

    public void Dispose()
      {
      if (_instrument != null)
        {
        // A stopped process cannot read its input, so it is continued first; a process the test
        // killed is skipped.
        if (_instrument.HasExited == false)
          {
          signal("CONT");
          }
        _instrument.StandardInput.Close();
        _instrument.WaitForExit();
        }
      }

    private void signal(string name)
      {
      // Sends the named signal with the system kill command and waits for that command to finish.
      Process.Start("kill", "-" + name + " " + _instrument.Id).WaitForExit();
      }

    private static object member(object form, string name)
      {
      // Reflection reaches MainForm's private fields; a misspelled name makes GetField return null
      // and the test fail with an exception.
      return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
      }

    private static object call(object form, string name, params object[] arguments)
      {
      return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, arguments);
      }

    private string memory(string fileName)
      {
      return File.ReadAllText(Path.Combine(_memoryFolder, fileName));
      }

    // UsbBootloader is named only in these two: a test method that names it would
    // need the HID library before MainForm has hooked in the copy the exe holds.
    private static bool download(MainForm form, string resourceName)
      {
      // Always writes to the PIC flash, with a throwaway progress bar and status box.
      return ((UsbBootloader)member(form, "_deviceBootloader")).DownloadHexFile(
        resourceName, UsbBootloader.FlashMemory.PIC_FLASH, new ProgressBar(), new TextBox());
      }

    private static List<KeyValuePair<uint, byte[]>> readHex(string text)
      {
      return UsbBootloader.ReadHexRecords(new StringReader(text));
      }

    private static string image(string resourceName)
      {
      using (StreamReader reader = new StreamReader(typeof(MainForm).Assembly.GetManifestResourceStream(resourceName)))
        {
        return reader.ReadToEnd();
        }
      }

    // ---------------------------------------------------------------------------

    [Fact]
    public void StartScansAndFindsTheInstrumentOnItsSerialPort()
      {
      MainForm form = startInstrumentAndProgram("--serial 004711 --version v1_20");

      Assert.Equal("DCC-1448 Update v1_30", form.Text);
      Assert.Equal("DCC-1448", ((TextBox)member(form, "textBoxModel")).Text);
      Assert.Equal("004711", ((TextBox)member(form, "textBoxSerialNumber")).Text);
      Assert.Equal("v1_20", ((TextBox)member(form, "textBoxSwVer")).Text);
      Assert.True(((Button)member(form, "buttonUpdateInstrument")).Enabled);
      // the HID library came out of the exe, not from a file
      Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(),
        assembly => assembly.GetName().Name == "usbGenericHidCommunications" && assembly.Location == "");
      ((System.IO.Ports.SerialPort)member(form, "_ptdDeviceSerialPort")).Close();
      }

    // ---------------------------------------------------------------------------

    [Theory]
    [InlineData(false)] // answers the first command late, so each command reads the answer before its own
    [InlineData(true)]  // answers the first command late, then no more
    public void ScanReportsAnInstrumentThatDoesNotAnswerInTime(bool silentAfterFirstAnswer)
      {
      List<string> messages = new List<string>();
      // A Windows Forms timer ticks only through a message loop; here the loop of each message box
      // shown while MainForm is being built drives it.
      Timer closer = new Timer { Interval = 100 };
      closer.Tick += (sender, e) =>
        {
        foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
          {
          if (box is MainForm == false)
            {
            messages.Add(box.Text);
            signal("CONT");
            System.Threading.Thread.Sleep(300);
            if (silentAfterFirstAnswer)
              {
              signal("STOP");
              }
            box.Close();
            }
          }
        };
      closer.Start();
      MainForm form = startInstrumentAndProgram("", stopped: true);
      closer.Dispose();

      Assert.Equal("Communication Error", messages[0]);
      Assert.False(((Button)member(form, "buttonUpdateInstrument")).Enabled);
      }

    // ---------------------------------------------------------------------------

    [Fact]
    public void ScanFindsAnInstrumentAlreadyInItsBootloader()
      {
      MainForm form = startInstrumentAndProgram("--bootloader");

      Assert.Equal("unknown", ((TextBox)member(form, "textBoxModel")).Text);
      Assert.Equal("Connected to instrument, ready to update.", ((TextBox)member(form, "textBoxStatus")).Text);
      Assert.True(((Button)member(form, "buttonUpdateInstrument")).Enabled);
      }

    // ---------------------------------------------------------------------------

    [Fact]
    public void UpdateWritesBothFirmwareImagesToTheirFlash()
      {
      MainForm form = startInstrumentAndProgram("--bootloader --bootloader-version 2.07");

      Assert.True((bool)call(form, "updateInstrumentSoftware", member(form, "progressBarDownload")));
      Assert.StartsWith("Bootloader version = 2.07.", ((TextBox)member(form, "textBoxStatus")).Text);
      Assert.Equal(image(SystemImage), memory("pic_flash.hex"));
      Assert.Equal(image(DspImage), memory("dsp_flash.hex"));
      }

    // ---------------------------------------------------------------------------

    [Fact]
    public void SessionEndDuringDownloadErasesThePicFlash()
      {
      MainForm form = startInstrumentAndProgram("--bootloader");
      Assert.True(download(form, SystemImage));
      // Marks a download as under way, so the session-end handler called next treats the PIC flash
      // as half written.
      typeof(MainForm).GetField("_downloadStarted", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, true);

      call(form, "SystemEvents_SessionEnding", null, new SessionEndingEventArgs(SessionEndReasons.SystemShutdown));

      Assert.Equal(ErasedMemory, memory("pic_flash.hex"));
      }

    // ---------------------------------------------------------------------------

    [Fact]
    public void DownloadRefusesMalformedImagesAndSilentDevices()
      {
      MainForm form = startInstrumentAndProgram("--bootloader");

      // The extended linear address record sets the upper address to 0x1D00 and the data record's
      // address is 0x0010, giving (0x1D00 << 16) | 0x0010 = 0x1D000010; its checksum 0xE2 brings
      // 04+00+10+00+01+02+03+04 = 0x1E to 0x100.
      var records = readHex(":020000041D00DD\n:0400100001020304E2\n:00000001FF\n");
      Assert.Equal(0x1D000010u, Assert.Single(records).Key);
      Assert.Equal(new byte[] { 1, 2, 3, 4 }, records[0].Value);
      // 0xE3 leaves the byte sum at 1 instead of 0.
      Assert.Null(readHex(":0400100001020304E3\n:00000001FF\n")); // checksum
      Assert.Null(readHex(":0400100001020304E2\n")); // no end of file
      Assert.Null(readHex(":04001000010203G4E2\n:00000001FF\n")); // not hex
      // A count of 5 against a record of 9 bytes fails the check count = bytes - 5.
      Assert.Null(readHex(":0500100001020304E2\n:00000001FF\n")); // wrong length

      // A missing resource gives a null stream, so DownloadHexFile returns false before it erases
      // anything.
      Assert.False(download(form, "SwUpdateApp.SystemFirmwareImages.missing.hex"));
      _instrument.Kill();
      _instrument.WaitForExit();
      Assert.False(download(form, SystemImage));
      Assert.Equal(ErasedMemory, memory("pic_flash.hex"));
      }
    }
  }
