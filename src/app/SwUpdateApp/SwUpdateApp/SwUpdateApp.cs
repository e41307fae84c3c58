//
//  MainForm.cs implements a simple C# GUI to communicate with the 
//  PTD-DCC-1448 instrument using the PTD device-to-device protocol
//  and download new system firmware to the device.
//

namespace SwUpdateApp
  {
  using System;
  using System.Text;
  using System.Threading;
  using System.IO;
  using System.IO.Ports;
  using System.Windows.Forms;
  using Microsoft.Win32;
  using usbGenericHidCommunications;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Main form for DCC-1448 HID firmware download utility.
  /// </summary>
  public partial class MainForm : Form
    {
    /// <summary>
    /// Fixed at compile time, so _productHasTouchScreen always answers for this one product; the
    /// constructor picks the PID, model string and file paths for it directly rather than by
    /// switching on this value.
    /// </summary>
    private const PtdProductEnum _whichProduct = PtdProductEnum.DCC1448;

    /// <summary>
    /// Release tag spliced into both firmware names and the window title; with this value the
    /// system image name becomes "SwUpdateApp.SystemFirmwareImages.SystemFirmware_v1_30.hex" and
    /// the DSP image "SwUpdateApp.SystemFirmwareImages.DspFirmware_v1_30.ldr", so the names handed
    /// to DownloadHexFile change with it.
    /// </summary>
    private const string RELEASE_VERSION               = "v1_30";

    private const string Dcc1448ModelString            = "DCC-1448";
    private const string Pqc3048ModelString            = "PQC-3048";
    private const string Pio9216ModelString            = "PIO-9216";
    private const string Btc4148ModelString            = "BTC-4148";
    private const string Bqc4148ModelString            = "BQC-4148";
    /// <summary>
    /// Model text a scanned instrument must report, after the text through '=' is stripped, before
    /// the update button is enabled; string.Equals compares it exactly and case-sensitively.
    /// </summary>
    private string _supportedModelString;

    /// <summary>
    /// The supported product's images sit directly under this prefix, while the other products'
    /// prefixes add a per-product segment; only this prefix is used by the constructor.
    /// </summary>
    private const string DCC_1448_FIRMWARE_IMAGE_PATH  = "SwUpdateApp.SystemFirmwareImages.";
    private const string PQC_3048_FIRMWARE_IMAGE_PATH  = "SwUpdateApp.SystemFirmwareImages.PQC3048."; 
    private const string PIO_9216_FIRMWARE_IMAGE_PATH  = "SwUpdateApp.SystemFirmwareImages.PIO9216."; 
    private const string BTC_4148_FIRMWARE_IMAGE_PATH  = "SwUpdateApp.SystemFirmwareImages.BTC4148."; 
    private const string BQC_4148_FIRMWARE_IMAGE_PATH  = "SwUpdateApp.SystemFirmwareImages.BQC4148."; 
    
    /// <summary>
    /// Both names are set once in the constructor from prefix, release tag and extension, and are
    /// read only by updateInstrumentSoftware.
    /// </summary>
    private string SYSTEM_FIRMWARE_FILE_NAME;
    private string DSP_FIRMWARE_FILE_NAME;

    /// <summary>
    /// Vendor ID given, together with _instrumentUsbPid, to every UsbBootloader created in this
    /// form.
    /// </summary>
    private const int MICROCHIP_USB_VID = 0x04D8;

    /// <summary>
    /// Every product uses the same bootloader product ID, so selecting a different product does not
    /// change which USB device is probed.
    /// </summary>
    private const int PTD_DCC_1448_HID_BOOTLOADER_USB_PID = 0x3C;
    private const int PTD_PQC_3048_HID_BOOTLOADER_USB_PID = 0x3C;
    private const int PTD_PIO_9216_HID_BOOTLOADER_USB_PID = 0x3C;
    private const int PTD_BTC_4148_HID_BOOTLOADER_USB_PID = 0x3C;
    private const int PTD_BQC_4148_HID_BOOTLOADER_USB_PID = 0x3C;
    /// <summary>
    /// Copied from the supported product's PID in the constructor and used for each UsbBootloader
    /// created while scanning and updating.
    /// </summary>
    private int _instrumentUsbPid;

    /// <summary>
    /// Open serial link to the instrument in normal mode, or null; the update handler closes and
    /// clears it right after sending the bootloader command.
    /// </summary>
    private SerialPort _ptdDeviceSerialPort;
    /// <summary>
    /// True once a UsbBootloader has reported the device; on retries it lets the update loop skip
    /// the bootloader command and polling and go straight to the download.
    /// </summary>
    private bool  _ptdBootloaderConnected;

    private string _detectedModelString;
    private string _detectedSerialNumberString;
    private string _detectedSwVerString;

    /// <summary>
    /// Replaced rather than reused whenever the connection is rechecked; the update handler,
    /// updateInstrumentSoftware and the exit-time erase all act on whichever instance is current.
    /// </summary>
    private UsbBootloader _deviceBootloader;

    /// <summary>
    /// Together with _downloadComplete this marks a download in progress for
    /// checkDownloadStatusOnExitEvent; it is true only while updateInstrumentSoftware runs.
    /// </summary>
    private bool _downloadStarted;
    private bool _downloadComplete;
    /// <summary>
    /// Ends the retry loop in buttonUpdateInstrument_Click once set and selects the process exit
    /// code.
    /// </summary>
    private bool _updateSucessfull;
    /// <summary>
    /// Upper bound on attempts in buttonUpdateInstrument_Click; each attempt can wait about a
    /// minute for the bootloader on top of the install waits.
    /// </summary>
    private int  _maxUpdateTrys;

    //Import necessary functions from Windows's cfgmgr32.dll
    //which can be used to find the status of the install process.
    //reference MSDN for more information
    [DllImport("cfgmgr32.dll", EntryPoint = "CMP_WaitNoPendingInstallEvents")]
    public static extern int CMP_WaitNoPendingInstallEvents(uint timeout);

    //---------------------------------------------------------------------------

    /// <summary>
    /// Main form object.
    /// </summary>
    public MainForm()
      {
      _downloadStarted = false;
      _downloadComplete = false;
      _updateSucessfull = false;
      _maxUpdateTrys = 10;

      InitializeComponent(); // Constructs controls
      textBoxStatus.ReadOnly = true;

      //Handler for resolving assembly load / missing references.
      //Big picture; Provides the ability to manually include a assembly/dll resource
      //inside of your apps executable and fish out the reference when missing.
      //NOTE; If copying sample code into new project, remember to add resource dll to 
      //Resources folder and set its BuildAction to "Embedded Resource".
      AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, eventArgs) =>
        {
        // Version and culture are dropped: a request for an assembly whose simple name is X
        // becomes the resource "SwUpdateApp.Resources.X.dll", so any requested version maps to the
        // one embedded copy.
        string resourceName = "SwUpdateApp.Resources." +
          new System.Reflection.AssemblyName(eventArgs.Name).Name + ".dll";
        using (Stream stream =
          System.Reflection.Assembly.GetExecutingAssembly().
          GetManifestResourceStream(resourceName))
          {
          // Returning null tells the runtime this handler cannot supply the assembly, so the
          // normal load failure follows.
          if (stream == null)
            {
            return null;
            }
          // The whole resource is buffered and loaded from bytes, so no separate file has to exist
          // beside the executable.
          byte[] assemblyData = new byte[stream.Length];
          stream.Read(assemblyData, 0, assemblyData.Length);
          return System.Reflection.Assembly.Load(assemblyData);
          }
        });

      progressBarDownload.Enabled = false;

      _ptdDeviceSerialPort = null;

      _ptdBootloaderConnected = false;

      // The designer leaves the form minimized; setting Normal here means it opens restored when
      // Application.Run shows it.
      WindowState = FormWindowState.Normal;

      _instrumentUsbPid = PTD_DCC_1448_HID_BOOTLOADER_USB_PID;
      _supportedModelString = Dcc1448ModelString;

      //---------------------------------------------------------------------------
      // setup the firmware file names to reflect the release version
      StringBuilder sb = new StringBuilder();
      // Controller image name is prefix + "SystemFirmware_" + tag + ".hex"; the DSP name below
      // uses the same prefix with "DspFirmware_" and ".ldr".
      sb.Append(DCC_1448_FIRMWARE_IMAGE_PATH);
      sb.Append(@"SystemFirmware_");
      sb.Append(RELEASE_VERSION);
      sb.Append(".hex");

      SYSTEM_FIRMWARE_FILE_NAME = sb.ToString();

      sb.Clear();
      sb.Append(DCC_1448_FIRMWARE_IMAGE_PATH);
      sb.Append(@"DspFirmware_");
      sb.Append(RELEASE_VERSION);
      sb.Append(".ldr");
      DSP_FIRMWARE_FILE_NAME = sb.ToString();

      sb.Clear();
      sb.Append("DCC-1448 Update ");
      sb.Append(RELEASE_VERSION);
      // Replaces the designer's title so the displayed release tag always matches RELEASE_VERSION.
      this.Text = sb.ToString();

      // Runs before the form is visible, so a "no devices" or invalid-model message box appears
      // before the main window; the AssemblyResolve handler is already attached by then.
      scanForInstrumentsAndUpdateDeviceInfo();
      }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Main form destructor object.
    /// </summary>
    ~MainForm()
      {
      // Closes only a port that is still held; the update handler nulls the field after closing
      // the port itself.
      if (_ptdDeviceSerialPort != null)
        { 
        _ptdDeviceSerialPort.Close();
        }
      }

    // ---------------------------------------------------------------------------

    // Implementation (Clickable Items) - Event Handlers
    private void buttonScanForInstruments_Click(object sender, EventArgs e)
      {
      // A rescan reuses an already open port, because scanForPtdDeviceSerialPort searches only
      // when the field is null.
      scanForInstrumentsAndUpdateDeviceInfo();
      }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Scans for a PTD device connected to a serial port.
    /// Updates the device information.
    /// </summary>
    private void scanForInstrumentsAndUpdateDeviceInfo()
      {
      //scan for a PTD serial device connected to any serial port.
      _ptdDeviceSerialPort = scanForPtdDeviceSerialPort();

      //Optionaly, we also check if a device is in Bootloader mode already.
      _deviceBootloader = new UsbBootloader(MICROCHIP_USB_VID, _instrumentUsbPid);
      // Checked regardless of the serial result, so an instrument already in bootloader mode with
      // no serial port can still be updated.
      _ptdBootloaderConnected = _deviceBootloader.IsDeviceConnected();

      // Only when neither a serial instrument nor a bootloader is found does the scan stop with a
      // message, leaving the buttons as they were.
      if (_ptdDeviceSerialPort == null)
        {
        if (_ptdBootloaderConnected == false)
          {
          MessageBox.Show("No PTD devices detected.", "Scan For Instruments.", MessageBoxButtons.OK);
          return;
          }
        }

      // A serial instrument takes precedence: its identity is read and validated and the method
      // returns, even if a bootloader was also detected.
      if (_ptdDeviceSerialPort != null)
        {
        //get id info from connected device
        _detectedModelString = getModelString(_ptdDeviceSerialPort);
        if (string.IsNullOrEmpty(_detectedModelString) == false)
          {
          // Keeps the text after the first '=': a reply "KEY=ABC" becomes "ABC"; with no '='
          // IndexOf gives -1, so Substring(0) keeps the whole reply.
          _detectedModelString = _detectedModelString.Substring(_detectedModelString.IndexOf('=') + 1);
          textBoxModel.Text = _detectedModelString;
          }

        //get id info from connected device
        _detectedSerialNumberString = getSerialNumberString(_ptdDeviceSerialPort);
        if (string.IsNullOrEmpty(_detectedSerialNumberString) == false)
          {
          _detectedSerialNumberString = _detectedSerialNumberString.Substring(_detectedSerialNumberString.IndexOf('=') + 1);
          textBoxSerialNumber.Text = _detectedSerialNumberString;
          }

        _detectedSwVerString = getSwVersionString(_ptdDeviceSerialPort);
        if (string.IsNullOrEmpty(_detectedSwVerString) == false)
          {
          _detectedSwVerString = _detectedSwVerString.Substring(_detectedSwVerString.IndexOf('=') + 1);
          // The model is trimmed here, so the exact comparison below sees trimmed text only when a
          // software version reply was also received.
          _detectedModelString = _detectedModelString?.Trim();
          textBoxSwVer.Text = _detectedSwVerString;
          }

        //Validate model for update
        if (string.Equals(_supportedModelString, _detectedModelString))
          {
          // The scan button is disabled so the validated port stays the one the update uses.
          buttonScanForInstrument.Enabled = false;
          buttonUpdateInstrument.Enabled = true;
          textBoxModel.Enabled = false;
          textBoxSerialNumber.Enabled = false;
          textBoxSwVer.Enabled = false;
          }
        else
          {
          string message = "Invalid instrument model.  Unable to update.";
          // On a mismatch only the update button is disabled; the port stays open and scanning
          // stays enabled.
          buttonUpdateInstrument.Enabled = false;
          textBoxStatus.Text = message;
          MessageBox.Show(message, "Scan For Instruments.", MessageBoxButtons.OK); 
          }
        return;
        } //_ptdDeviceSerialPort != null

      // Reached only when no serial port was found but a bootloader answered; no identity queries
      // are sent, so the fields show "unknown" and the update proceeds without model validation.
      if (_ptdBootloaderConnected)
        {
        buttonScanForInstrument.Enabled = false;
        textBoxModel.Text = "unknown";
        textBoxModel.Enabled = false;
        textBoxSerialNumber.Text = "unknown";
        textBoxSerialNumber.Enabled = false;
        textBoxSwVer.Text = "unknown";
        textBoxSwVer.Enabled = false;
        buttonUpdateInstrument.Enabled = true;
        textBoxStatus.Text = "Connected to instrument, ready to update.";
        }
      }

    //---------------------------------------------------------------------------
    /// <summary>
    /// Event handler for button click event.
    /// </summary>
    private void buttonUpdateInstrument_Click(object sender, EventArgs e)
      {
      // Attempt counter; with _maxUpdateTrys at 10 the loop runs at most 10 times and stops early
      // once an update succeeds.
      int i = 0;

      //Loop until akward start up conditions has been sucessfully accounted for. 
      while ((i < _maxUpdateTrys) && (_updateSucessfull == false))
        {
        i++;

        // A bootloader seen earlier that has since vanished is probed once more with a fresh
        // instance; if still absent, the block below treats it as not connected.
        if ((_ptdBootloaderConnected == true) && (_deviceBootloader.IsDeviceConnected() == false))
          {
          //Try to reconnect
          _deviceBootloader = new UsbBootloader(MICROCHIP_USB_VID, _instrumentUsbPid);
          _ptdBootloaderConnected = _deviceBootloader.IsDeviceConnected();
          }

        // Without a bootloader the instrument is first asked over serial to enter bootloader mode,
        // only on a pass that still holds a port since the port is then closed and nulled, and the
        // USB side is polled afterwards.
        if (_ptdBootloaderConnected == false)
        {
          // ---------------------------------------------------------------------------
          //Make DUT run boot loader
          if (_ptdDeviceSerialPort != null)
          {
            sendEnterBooloaderCommandToInstrument(_ptdDeviceSerialPort);
            _ptdDeviceSerialPort.Close();
            _ptdDeviceSerialPort = null;
            buttonScanForInstrument.Enabled = false;

            textBoxStatus.Text = "Checking for new device detection.";
            textBoxStatus.Update();

            // 60 checks 500 ms apart give up to about 30 seconds for Windows to start installing a
            // device; the progress bar maximum matches the check count.
            const int TIMEOUT = 60;
            
            progressBarDownload.Enabled = true;
            progressBarDownload.Minimum = 0;
            progressBarDownload.Maximum = TIMEOUT;
            progressBarDownload.Value = 0;

            bool detected = false;
            int cnt = TIMEOUT;
            while (cnt-- > 0 && !detected)
            {
              progressBarDownload.Increment(1);
              Thread.Sleep(500);

              // With a zero timeout the call returns at once; a nonzero result means install
              // events are pending, which is taken as the device having appeared.
              if (CMP_WaitNoPendingInstallEvents(0) != 0)
              {
                detected = true;
              }
            }

            if (detected)
            {
              progressBarDownload.Value = 0;

              // Polls every 500 ms until the call reports no pending install events, then falls
              // through to a further fixed delay.
              while (CMP_WaitNoPendingInstallEvents(0) != 0)
              {
                textBoxStatus.Text = "Waiting for install to complete.";
                textBoxStatus.Update();

                Thread.Sleep(500);
              }
              
              // 20000 one-millisecond sleeps pause at least 20 seconds, with the UI thread blocked
              // throughout.
              for (int timer = 20000; timer > 0; --timer)
              {
                Thread.Sleep(1);
              }

            }
          }

          // Probes for the bootloader whether or not the serial command was sent, so a device
          // already switched to bootloader mode is also picked up.
          _deviceBootloader = new UsbBootloader(MICROCHIP_USB_VID, _instrumentUsbPid);

          _ptdBootloaderConnected = _deviceBootloader.IsDeviceConnected();

          textBoxStatus.Text = "Connecting to instrument.\n";
          textBoxStatus.AppendText("Attempt " + i + " of " + _maxUpdateTrys + ".\n");
          textBoxStatus.AppendText("\n");
          textBoxStatus.Update();

          // Up to 120 further probes 500 ms apart, about 60 seconds, each with a new
          // UsbBootloader; polling stops at the first probe that reports the device.
          int timeout = 120;
          progressBarDownload.Enabled = true;
          progressBarDownload.Minimum = 0;
          progressBarDownload.Maximum = timeout;
          progressBarDownload.Value = 0;

          while ((_ptdBootloaderConnected == false) && (timeout-- > 0))
            {
            progressBarDownload.Increment(1);
            Thread.Sleep(500);
            Thread.Yield();

            _deviceBootloader = new UsbBootloader(MICROCHIP_USB_VID, _instrumentUsbPid);
            _ptdBootloaderConnected = _deviceBootloader.IsDeviceConnected();
            }
          }
        // ---------------------------------------------------------------------------

        buttonUpdateInstrument.Enabled = false;
        // If no bootloader appeared, this attempt does nothing more and the loop tries again while
        // attempts remain.
        if (_ptdBootloaderConnected)
          {
          buttonScanForInstrument.Enabled = false;
          textBoxStatus.Text = "Connected to instrument.";
          _downloadStarted = true;

          // On failure _ptdBootloaderConnected stays true, so the next attempt retries the
          // download directly unless the device has disconnected.
          if (updateInstrumentSoftware(progressBarDownload))
            {
            _updateSucessfull = true;
            _downloadComplete = true;
            _downloadStarted = false;
            }
          else 
            {
            _updateSucessfull = false;
            _downloadComplete = false;
            _downloadStarted = false;
            }        
          }
        }

      // Reached after success or after all attempts are used; the process exits either way, so the
      // form is never reused after an update attempt.
      int exitcode = -1;

      StringBuilder sBuild = new StringBuilder();
      if (_updateSucessfull == true)
        {
        exitcode = 0;
        textBoxStatus.AppendText("SUCCESS - Update complete.");
        sBuild.AppendLine("SUCCESS - Firmware update complete.");

        if (_productHasTouchScreen())
          {
          sBuild.AppendLine("The touchscreen will need to be re-calibrated.");
          sBuild.AppendLine("Re-calibrate the touchscreen by touching the screen while the instrument is booting" +
            " and then follow the on-screen directions.");
          }

        sBuild.AppendLine("It is now safe to power cycle the instrument.");
        }
      else
        {
        exitcode = -1;
        textBoxStatus.AppendText("ERROR - Update failed.");
        sBuild.AppendLine("ERROR - Firmware update failed.");
        sBuild.AppendLine("Please power cycle the instrument and retry update.");
        }

      sBuild.AppendLine("Press OK to exit.");
      MessageBox.Show(sBuild.ToString(),"PTD Firmware Update",MessageBoxButtons.OK);
      // Environment.Exit ends the process at once without returning to the message loop, so a
      // parent process reads 0 for success or -1 for failure.
      Environment.Exit(exitcode);  
      }

    // ---------------------------------------------------------------------------

    private bool _productHasTouchScreen()
      {
      bool result = false;
      // Because _whichProduct is a constant the result is fixed at build time: false only for
      // BQC4148, true for every other product, including the current one.
      switch (_whichProduct)
        {
        case PtdProductEnum.BQC4148:
          result = false;
          break;
        default:
          result = true;
          break;
        }
      return result;
      }

    // ---------------------------------------------------------------------------

    private SerialPort scanForPtdDeviceSerialPort()
      {
      SerialPort detectedPtdDevice = null;

      // An existing port is returned unchanged; COM ports are searched only when none is held.
      if (_ptdDeviceSerialPort == null)
        {
        // search for and connect to our instrument
        COMPortInfo[] comPorts = COMPortInfo.GetCOMPortsInfo();
        foreach (COMPortInfo comInfo in comPorts)
          {
          // The first port whose description begins with "PTD" is the only one tried; the loop
          // breaks after it whether opening succeeds or fails.
          if (comInfo.Description.StartsWith("PTD"))
            {
            detectedPtdDevice = new SerialPort(comInfo.Name);
            // These 500 ms limits bound each Write and ReadTo in the command helpers, so an
            // unresponsive port raises TimeoutException instead of blocking.
            detectedPtdDevice.ReadTimeout = 500;
            detectedPtdDevice.WriteTimeout = 500;
            
            try
              {
              textBoxStatus.Update();
              detectedPtdDevice.Open();
              break;
              }
            catch (Exception)
              {
              // On an open failure null is returned, which the scan then treats as no serial
              // instrument.
              detectedPtdDevice = null;
              textBoxStatus.Text = "Unable to open instrument com port.";
              textBoxStatus.Update();
              break;
              }
            }
          }
        }
      else
        {
        detectedPtdDevice = _ptdDeviceSerialPort;
        }

      return detectedPtdDevice;
      }


    // ---------------------------------------------------------------------------

    private string getModelString(SerialPort deviceSerialPort)
      {
      // Each query is a short command ending in ':'; sendCommandAndReadResponse reads the reply up
      // to the next ':', and the scan strips text through '='.
      string command = "#40:" ;
      return sendCommandAndReadResponse(command, deviceSerialPort);
      }

    // ---------------------------------------------------------------------------

    private string getSerialNumberString(SerialPort deviceSerialPort)
      {
      string command = "#60:";
      return sendCommandAndReadResponse(command, deviceSerialPort);
      }

    // ---------------------------------------------------------------------------

    private string getSwVersionString(SerialPort deviceSerialPort)
      {
      string command = "#20:";
      return sendCommandAndReadResponse(command, deviceSerialPort);
      }

    // ---------------------------------------------------------------------------
    private void sendEnterBooloaderCommandToInstrument(SerialPort deviceSerialPort)
      { 
      // No reply is read; the caller closes the port right after this write.
      string command = "#10:";
      sendCommand(command, deviceSerialPort);
      }

    // ---------------------------------------------------------------------------
    private bool updateInstrumentSoftware(ProgressBar progressBar)
      {
      // Returns false without downloading if the bootloader has disconnected since the last check.
      bool softwareUpdateSuccessful = false;
      //open the hex file and send to the device
      if (_deviceBootloader.IsDeviceConnected())
        {
        string bootloaderVersion = _deviceBootloader.GetBootloaderVersion();
        textBoxStatus.Text = String.Format("Bootloader version = {0}.\n", bootloaderVersion);
        // download new microcontroller firmware
        softwareUpdateSuccessful = 
          _deviceBootloader.DownloadHexFile(SYSTEM_FIRMWARE_FILE_NAME, UsbBootloader.FlashMemory.PIC_FLASH, progressBar, textBoxStatus);
        
        // The DSP image is sent only after the controller image succeeded, so the result is true
        // only if both downloads report success.
        if (softwareUpdateSuccessful)
          {
          softwareUpdateSuccessful =
            _deviceBootloader.DownloadHexFile(DSP_FIRMWARE_FILE_NAME, UsbBootloader.FlashMemory.DSP_FLASH, progressBar, textBoxStatus);
          }
        }

      return softwareUpdateSuccessful;
      }

    // ---------------------------------------------------------------------------

    private void sendCommand(String command, SerialPort instrumentComPort)
      {
      try
        {
        // On an IOException the user is told and Application.Exit is requested; control still
        // returns to the caller.
        instrumentComPort.Write(command);
        }
      catch (IOException e)
        {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Unable to communicate with instrument.");
        sb.AppendLine(e.Message);
        sb.AppendLine("Press OK to exit application.");
        MessageBox.Show(sb.ToString(), "Communication Error", MessageBoxButtons.OK);
        Application.Exit();
        }
      }
    
    // ---------------------------------------------------------------------------
    
    private string sendCommandAndReadResponse(String command, SerialPort instrumentComPort)
      { 
      string response = null;

      try
        {
        instrumentComPort.Write(command);
        // ReadTo returns the text before the first ':' and consumes the ':' itself, so the next
        // reply starts clean; it throws TimeoutException if nothing arrives within ReadTimeout.
        response = instrumentComPort.ReadTo(":");
        }
      catch (Exception e) when (e is IOException || e is TimeoutException)
        {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Unable to communicate with instrument.");
        sb.AppendLine(e.Message);
        sb.AppendLine("Press OK to exit application.");
        MessageBox.Show(sb.ToString(), "Communication Error", MessageBoxButtons.OK);
        Application.Exit();
        }
      
      // Null after an I/O or timeout failure, which the scan's IsNullOrEmpty checks skip.
      return response;
      }

    // ---------------------------------------------------------------------------

    //
    // called when application starts
    //
    private void MainForm_Load(object sender, EventArgs e)
      {
      // SessionEnding is raised when the user logs off or Windows shuts down, not for an ordinary
      // window close.
      Microsoft.Win32.SystemEvents.SessionEnding +=
        new Microsoft.Win32.SessionEndingEventHandler(SystemEvents_SessionEnding);
      }

    //
    // called if user terminates application
    //
    private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
      {
      checkDownloadStatusOnExitEvent();
      }

    //if user closes the application inbetween flash erase and firmware update the device will be 
    //initilized in bootloader mode in which the software update will not succeed.

    // ----------------------------------------------------------------------------
    private void checkDownloadStatusOnExitEvent()
      {
      // Acts only while a download is underway and the bootloader still answers; otherwise nothing
      // is done on exit.
      if ((_downloadStarted == true) && (_downloadComplete == false) && (_deviceBootloader.IsDeviceConnected() == true))
        {
        textBoxStatus.Text = "FormClosing event caught, erasing flash.";
        textBoxStatus.Update();

        Thread.Sleep(1000);
        // After a one-second pause the controller flash is erased through the current bootloader
        // instance; the final argument is passed through as given.
        _deviceBootloader.SendCommand(UsbBootloader.UsbBootloaderCommand.ERASE_FLASH, UsbBootloader.FlashMemory.PIC_FLASH, 100);
        }
      }
    } // MainForm class
  } // Applictation namespace 
