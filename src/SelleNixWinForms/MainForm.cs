/*
 * Main window of a Windows Forms tool that drives a CAN controller through the LORVOVIK native
 * API. The user picks a board and a controller, opens a port handle, chooses classical or FD bit
 * timing and an ID filter range, starts the controller, and then sends or fetches single frames.
 * SetUiState gates which controls are live in each of three states: disconnected, opened and
 * started. Every native call that uses the shared _hPort handle runs under _portIoLock, because in
 * the started state a background task polls node state and the overrun bit every 500 ms. Custom
 * timing entered in CustomBaudForm is kept in the _custom* fields, and both the summary labels and
 * the start sequence read it back from there.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LORVOVIK;

namespace SelleNixWinForms
{
    public class MainForm : Form
    {
        /// <summary>
        /// Shown only by btnVersion_Click. The status-strip label versionLabel gets its text from
        /// its own literal in InitializeComponent, not from this constant.
        /// </summary>
        private const string AppVersion = "2.0";
        /// <summary>
        /// Last item of all three bit-rate combos. OnBaudRateChanged opens CustomBaudForm when this
        /// item is picked. Every check compares ordinally, so the item text and this constant must
        /// match exactly.
        /// </summary>
        private const string UserDefinedBaudText = "User Defined";
        /// <summary>
        /// IsCustomBaudSelection also treats any item starting with this prefix as custom. None of
        /// the lists built in InitializeComboData contains such an item, so in practice only
        /// UserDefinedBaudText matches.
        /// </summary>
        private const string CustomBaudLabelPrefix = "Custom (";
        /// <summary>
        /// btnBitRateHelp_Click opens this guide when the active mode has a custom bit rate
        /// selected, and the rate table below otherwise.
        /// </summary>
        private const string BitTimingGuideFileName = "bit_timing_guide.htm";
        private const string BaudRateTableFileName = "baudrate_table.htm";
        /// <summary>
        /// Searched second by TryOpenHelpFile. It is used when the plain .htm file is not found,
        /// and the topic inside it is tried first.
        /// </summary>
        private const string HelpChmFileName = "bratavan.chm";
        /// <summary>
        /// Searched first for every help file. If no file or CHM is found anywhere, this folder
        /// itself is handed to Process.Start as a last resort.
        /// </summary>
        private static readonly string InstalledDocRoot = @"C:\Program Files\Selmeria\CAN\doc";
        /// <summary>
        /// True while code itself changes a bit-rate combo's selection, so that OnBaudRateChanged
        /// ignores the resulting SelectedIndexChanged. Without it, re-selecting User Defined after
        /// the dialog closes would open the dialog again.
        /// </summary>
        private bool _baudSelectionInternalChange = false;

        

        private GroupBox grpSetup;
        private Label lblDevice;
        private ComboBox cbDevice;
        private Label lblController;
        private ComboBox cbController;
        private Button btnOpen;
        private Button btnClose;
        
        private Label lblMode;
        private RadioButton rbClassic;
        private RadioButton rbFd;
        
        private Panel panelClassicSetup;
        private Label lblBaudRateClassic;
        private ComboBox cbBaudRateClassic;
        private Label lblClassicCurrent;

        private Panel panelFdSetup;
        private Label lblFdBaudHeader;
        private Label lblNominalBaud;
        private ComboBox cbNominalBaud;
        private Label lblDataBaud;
        private ComboBox cbDataBaud;
        private Label lblFdCurrentNominal;
        private Label lblFdCurrentData;
        private CheckBox chkFdAllowClassic;
        private RadioButton rbIso;
        private RadioButton rbNonIso;

        private Label lblFilterFrom;
        private TextBox txtFilterFrom;
        private Label lblFilterTo;
        private TextBox txtFilterTo;
        private Button btnFilterDefault;
        private Button btnBitRateHelp;
        private ToolTip tipUiHelp;
        /// <summary>
        /// Hover and pressed flags are read only by btnBitRateHelp_Paint to choose colours. The
        /// pressed block runs after the hover block, so it wins when both are set.
        /// </summary>
        private bool _bitRateHelpHover = false;
        private bool _bitRateHelpPressed = false;
        /// <summary>
        /// Mirrors rbFd and is set in Mode_CheckedChanged. UpdateTxOptionState uses it to decide
        /// whether the length list follows the FD frame checkbox or stays classical.
        /// </summary>
        private bool _isFd = false;
        /// <summary>
        /// Re-entrancy guard for NormalizeHexText. Writing textBox.Text raises TextChanged, which
        /// calls back into the normaliser; while this is true, the nested call returns at once.
        /// </summary>
        private bool _isUpdatingHexInput = false;

        private Button btnStart;
        private Button btnStop;

        private GroupBox grpTransmit;
        private Label lblTxId;
        private TextBox txtTxId;
        private Label lblTxLength;
        private ComboBox cbTxLength;
        private Label lblTxData;
        private Button btnEditData;
        private GroupBox grpTxFrameOptions;
        private CheckBox chkExtended;
        private CheckBox chkRemote;
        private CheckBox chkSelfReception;
        private GroupBox grpTxFdOptions;
        private CheckBox chkTxFdFrame;
        private CheckBox chkTxBRS;
        private Button btnSend;

        private GroupBox grpReceive;
        private DataGridView gridRx;
        private Button btnClearOverrun;
        private Button btnClearMessages;
        private Button btnMessageCount;
        private Button btnReceive;
        private DataGridViewTextBoxColumn colTime;
        private DataGridViewTextBoxColumn colId;
        private DataGridViewTextBoxColumn colType;
        private DataGridViewTextBoxColumn colLen;
        private DataGridViewTextBoxColumn colData;

        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private ToolStripStatusLabel overrunLabel;
        private ToolStripStatusLabel nodeStateLabel;
        private ToolStripStatusLabel versionLabel;
        /// <summary>
        /// The poll loop's cancellation source and task. Only StartStatusPolling and
        /// StopStatusPolling write them, and both are null while no loop runs.
        /// </summary>
        private CancellationTokenSource? _statusPollCts;
        private Task? _statusPollTask;
        /// <summary>
        /// Set to 1 while a poll is running. It is swapped with Interlocked so that an overlapping
        /// poll returns instead of running twice.
        /// </summary>
        private int _statusPollInProgress;
        /// <summary>
        /// The loop sleeps 500 ms between polls and re-checks a pause every 50 ms. Each UI command
        /// that talks to the device pauses polling for 250 ms.
        /// </summary>
        private const int StatusPollIntervalMs = 500;
        private const int StatusPollPauseCheckIntervalMs = 50;
        private const int StatusPollCommandPauseMs = 250;
        /// <summary>
        /// UTC tick deadline until which polling is paused, with 0 meaning not paused. The UI
        /// thread writes it and the poll task reads it, so both sides go through Interlocked; a
        /// plain 64-bit access is not atomic in a 32-bit process.
        /// </summary>
        private long _statusPollPauseUntilTicks;
        /// <summary>
        /// Used only on the non-FD path of PollNodeState. A TX or RX error counter at 128 or more
        /// gives PASSIVE, and at 96 or more gives WARNING.
        /// </summary>
        private const byte LegacyErrorWarningThreshold = 96;
        private const byte LegacyErrorPassiveThreshold = 128;
        /// <summary>
        /// The regular font is the label's own font. The bold one is built once, so that each poll
        /// update swaps references instead of creating a Font.
        /// </summary>
        private Font? _nodeStateFontRegular;
        private Font? _nodeStateFontBold;

        /// <summary>
        /// Filled by CbDevice_DropDown with four fixed slots. Entry i of cbDevice corresponds to
        /// _devices[i], and btnOpen and UpdatePortList index it that way.
        /// </summary>
        private LORVOVIK.CNIO_DEV_INFO[]? _devices;
        
        // Data Input
        private TextBox[] txtDataBytes = new TextBox[8];
        /// <summary>
        /// The transmit payload as space-separated hex bytes. EditDataForm may set up to 64
        /// entries, while only the first 8 are mirrored into the byte text boxes; btnSend parses
        /// this string, not the boxes.
        /// </summary>
        private string _txDataHex = "11 22 33 44 55 66 77 FF";
        /// <summary>
        /// Serialises all native I/O on _hPort between the UI thread and the poll task. The poll
        /// takes it with TryEnter, so it never makes a UI command wait.
        /// </summary>
        private readonly object _portIoLock = new object();


        private IntPtr _hPort = IntPtr.Zero;
        /// <summary>
        /// Both zero and the API's invalid-handle value count as not connected. btnOpen resets a
        /// failed open to zero, so either value can appear.
        /// </summary>
        private bool _isConnected => _hPort != IntPtr.Zero && _hPort != LORVOVIK.Constants.CNIO_INVALID_HANDLE_VALUE;
        
        /// <summary>
        /// Written from dlg.BoardType after OK in OpenCustomBaudEditor. It only decides whether the
        /// dialog's BTR pair or its segment values are copied back.
        /// </summary>
        private int _customBoardType = 1; // 1 = Classical BTR, 2 = FD segment timing (CustomBaudForm.BoardType)
        /// <summary>
        /// The defaults "00"/"14" give code 0x0014 in GetClassicBaudCode, the same code as the "1
        /// Mbit/s" preset, and TryGetClassicBitRateFromBtr maps this pair to 1,000,000.
        /// </summary>
        private string _customBtr0 = "00", _customBtr1 = "14";
        /// <summary>
        /// Defaults give 1 × (31 + 1 + 32 + 16) = 80 quanta, so TryGetBitRateFromTiming yields 80
        /// MHz / 80 = 1 Mbit/s. These are the same values as the "1 Mbit/s" nominal preset.
        /// </summary>
        private uint _customNominalPrescaler = 1;
        private uint _customNominalProp = 31;
        private uint _customNominalSeg1 = 32;
        private uint _customNominalSeg2 = 16;
        private uint _customNominalSjw = 1;
        /// <summary>
        /// Defaults give 1 × (3 + 1 + 8 + 4) = 16 quanta, so 80 MHz / 16 = 5 Mbit/s, matching the
        /// "5 Mbit/s" data preset and the default data selection.
        /// </summary>
        private uint _customDataPrescaler = 1;
        private uint _customDataProp = 3;
        private uint _customDataSeg1 = 8;
        private uint _customDataSeg2 = 4;
        private uint _customDataSjw = 4;
        private bool _customDataTdcEnable = true;
        /// <summary>
        /// The last preset chosen in each combo. RestoreBaudSelection puts it back when the custom
        /// dialog is cancelled.
        /// </summary>
        private string _lastClassicSelection = "125 kbit/s";
        private string _lastNominalSelection = "1 Mbit/s";
        private string _lastDataSelection = "5 Mbit/s";
        
        /// <summary>
        /// Parsed from the filter text boxes at Start. ApplyStartFilter programs them into the
        /// device, and btnReceive re-checks every received ID against them.
        /// </summary>
        private uint _filterFromId = 0x00000000;
        private uint _filterToId = 0x1FFFFFFF;
        /// <summary>
        /// Set by btnOpen from whether cnio_get_fd_iso_mode succeeded. It enables the FD radio and
        /// selects the poll path, the init path in btnStart and the message struct used for send
        /// and receive.
        /// </summary>
        private bool _isFdCapable = false;
        /// <summary>
        /// Reset to true on each open, then taken from IsSrrSupported for the chosen device.
        /// UpdateTxOptionState disables and clears Self Reception when it is false.
        /// </summary>
        private bool _isSrrCapable = true;

        /// <summary>
        /// Inputs to CtlCode, in the layout of the Windows CTL_CODE macro.
        /// </summary>
        private const uint FILE_DEVICE_NETWORK = 0x00000012;
        private const uint METHOD_BUFFERED = 0;
        private const uint FILE_ANY_ACCESS = 0;

        /// <summary>
        /// Packs device type, access, function and method into a Windows I/O control code. For
        /// example, (0x12 &lt;&lt; 16) | (0 &lt;&lt; 14) | (0x844 &lt;&lt; 2) | 0 = 0x00122110.
        /// </summary>
        private static uint CtlCode(uint deviceType, uint function, uint method, uint access)
        {
            return (deviceType << 16) | (access << 14) | (function << 2) | method;
        }

        /// <summary>
        /// Built once from CtlCode. TryGetLegacyErrorCounters sends each with no input and reads
        /// one byte back.
        /// </summary>
        private static readonly uint IOCTL_SELMERIA_CPORT_GET_RX_ERROR_COUNTER_REGISTER =
            CtlCode(FILE_DEVICE_NETWORK, 0x844, METHOD_BUFFERED, FILE_ANY_ACCESS);
        private static readonly uint IOCTL_SELMERIA_CPORT_GET_TX_ERROR_COUNTER_REGISTER =
            CtlCode(FILE_DEVICE_NETWORK, 0x846, METHOD_BUFFERED, FILE_ANY_ACCESS);

        private const uint SELMERIA_CPORT_IOCTL = 0x800;

        /// <summary>
        /// Declared with a single out byte as the output buffer, because both counter requests
        /// return one byte. SetLastError keeps the Win32 error available after a failed call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            IntPtr hDevice,
            uint dwIoControlCode,
            IntPtr lpInBuffer,
            uint nInBufferSize,
            out byte lpOutBuffer,
            uint nOutBufferSize,
            out uint lpBytesReturned,
            IntPtr lpOverlapped
        );

        /// <summary>
        /// The order of calls matters. Status fonts must exist before SetUiState (reached from
        /// InitializeComboData) updates the node label, and InitializeCustomControls must create
        /// the eight byte boxes before UpdateDataUI and UpdateDataInputState touch them.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();

            try
            {
                // Uses the executable's associated icon, or App.ico if none is returned. Any
                // failure is swallowed, so a missing icon cannot stop the form from opening.
                var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                this.Icon = icon ?? new Icon("App.ico");
            }
            catch { }

            InitializeStatusFonts();
            InitializeStatusPolling();
            InitializeCustomControls();
            InitializeComboData();
        }

        /// <summary>
        /// Builds the designer-style layout. The classic and FD panels share one location and the
        /// FD panel starts hidden, so Mode_CheckedChanged swaps them by visibility. btnBitRateHelp
        /// gets no parent here; UpdateBitRateHelpButtonPosition adds it to grpSetup. The eight data
        /// byte boxes are created later by InitializeCustomControls.
        /// </summary>
        private void InitializeComponent()
        {
            this.grpSetup = new GroupBox();
            this.lblDevice = new Label();
            this.cbDevice = new ComboBox();
            this.lblController = new Label();
            this.cbController = new ComboBox();
            this.btnOpen = new Button();
            this.btnClose = new Button();
            this.lblMode = new Label();
            this.rbClassic = new RadioButton();
            this.rbFd = new RadioButton();
            this.panelClassicSetup = new Panel();
            this.lblBaudRateClassic = new Label();
            this.cbBaudRateClassic = new ComboBox();
            this.lblClassicCurrent = new Label();
            this.panelFdSetup = new Panel();
            this.lblFdBaudHeader = new Label();
            this.lblNominalBaud = new Label();
            this.cbNominalBaud = new ComboBox();
            this.lblDataBaud = new Label();
            this.cbDataBaud = new ComboBox();
            this.lblFdCurrentNominal = new Label();
            this.lblFdCurrentData = new Label();
            this.chkFdAllowClassic = new CheckBox();
            this.rbIso = new RadioButton();
            this.rbNonIso = new RadioButton();
            this.lblFilterFrom = new Label();
            this.txtFilterFrom = new TextBox();
            this.lblFilterTo = new Label();
            this.txtFilterTo = new TextBox();
            this.btnFilterDefault = new Button();
            this.btnBitRateHelp = new Button();
            this.tipUiHelp = new ToolTip();
            this.btnStart = new Button();
            this.btnStop = new Button();
            this.grpTransmit = new GroupBox();
            this.lblTxId = new Label();
            this.txtTxId = new TextBox();
            this.lblTxLength = new Label();
            this.cbTxLength = new ComboBox();
            this.lblTxData = new Label();
            this.btnEditData = new Button();
            this.grpTxFrameOptions = new GroupBox();
            this.chkExtended = new CheckBox();
            this.chkRemote = new CheckBox();
            this.chkRemote.CheckedChanged += new EventHandler(this.chkRemote_CheckedChanged);
            this.chkSelfReception = new CheckBox();
            this.grpTxFdOptions = new GroupBox();
            this.chkTxFdFrame = new CheckBox();
            this.chkTxBRS = new CheckBox();
            this.btnSend = new Button();
            this.grpReceive = new GroupBox();
            this.gridRx = new DataGridView();
            this.colTime = new DataGridViewTextBoxColumn();
            this.colId = new DataGridViewTextBoxColumn();
            this.colType = new DataGridViewTextBoxColumn();
            this.colLen = new DataGridViewTextBoxColumn();
            this.colData = new DataGridViewTextBoxColumn();
            this.btnClearOverrun = new Button();
            this.btnClearMessages = new Button();
            this.btnMessageCount = new Button();
            this.btnReceive = new Button();
            this.statusStrip = new StatusStrip();
            this.statusLabel = new ToolStripStatusLabel();
            this.overrunLabel = new ToolStripStatusLabel();
            this.nodeStateLabel = new ToolStripStatusLabel();
            this.versionLabel = new ToolStripStatusLabel();
            this.grpSetup.SuspendLayout();
            this.panelClassicSetup.SuspendLayout();
            this.panelFdSetup.SuspendLayout();
            this.grpTransmit.SuspendLayout();
            this.grpTxFrameOptions.SuspendLayout();
            this.grpTxFdOptions.SuspendLayout();
            this.grpReceive.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridRx)).BeginInit();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();

            // Setup
            this.grpSetup.Controls.Add(this.lblDevice);
            this.grpSetup.Controls.Add(this.cbDevice);
            this.grpSetup.Controls.Add(this.lblController);
            this.grpSetup.Controls.Add(this.cbController);
            this.grpSetup.Controls.Add(this.btnOpen);
            this.grpSetup.Controls.Add(this.btnClose);
            this.grpSetup.Controls.Add(this.lblMode);
            this.grpSetup.Controls.Add(this.rbClassic);
            this.grpSetup.Controls.Add(this.rbFd);
            this.grpSetup.Controls.Add(this.panelClassicSetup);
            this.grpSetup.Controls.Add(this.panelFdSetup);
            this.panelFdSetup.Controls.Add(this.rbIso);
            this.panelFdSetup.Controls.Add(this.rbNonIso);
            this.grpSetup.Controls.Add(this.lblFilterFrom);
            this.grpSetup.Controls.Add(this.txtFilterFrom);
            this.grpSetup.Controls.Add(this.lblFilterTo);
            this.grpSetup.Controls.Add(this.txtFilterTo);
            this.grpSetup.Controls.Add(this.btnFilterDefault);
            this.grpSetup.Controls.Add(this.btnStart);
            this.grpSetup.Controls.Add(this.btnStop);

            this.grpSetup.Location = new Point(10, 10);
            this.grpSetup.Name = "grpSetup";
            this.grpSetup.Size = new Size(790, 170);
            this.grpSetup.TabIndex = 0;
            this.grpSetup.TabStop = false;
            this.grpSetup.Text = "Setup";

            // Device
            this.lblDevice.AutoSize = true;
            this.lblDevice.Location = new Point(15, 25);
            this.lblDevice.Name = "lblDevice";
            this.lblDevice.Size = new Size(48, 15);
            this.lblDevice.TabIndex = 0;
            this.lblDevice.Text = "Device:";
            
            this.cbDevice.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbDevice.Location = new Point(82, 22);
            this.cbDevice.Name = "cbDevice";
            this.cbDevice.Size = new Size(130, 23);
            this.cbDevice.TabIndex = 1;
            this.cbDevice.SelectedIndexChanged += (s, e) => { UpdateOpenButtonState(); };
            
            // Controller
            this.lblController.AutoSize = true;
            this.lblController.Location = new Point(15, 55);
            this.lblController.Name = "lblController";
            this.lblController.Size = new Size(66, 15);
            this.lblController.TabIndex = 2;
            this.lblController.Text = "Controller:";
            
            this.cbController.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbController.Location = new Point(82, 52);
            this.cbController.Name = "cbController";
            this.cbController.Size = new Size(130, 23);
            this.cbController.TabIndex = 3;

            // Open/Close
            this.btnOpen.Location = new Point(220, 20);
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new Size(90, 30);
            this.btnOpen.TabIndex = 4;
            this.btnOpen.Text = "Open";
            this.btnOpen.Click += new EventHandler(this.btnOpen_Click);
            this.btnOpen.Enabled = false;

            this.btnClose.Location = new Point(220, 52);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(90, 30);
            this.btnClose.TabIndex = 5;
            this.btnClose.Text = "Close";
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            
            // Mode
            this.lblMode.AutoSize = true;
            this.lblMode.Location = new Point(330, 25);
            this.lblMode.Name = "lblMode";
            this.lblMode.Size = new Size(45, 15);
            this.lblMode.TabIndex = 6;
            this.lblMode.Text = "Mode:";
            
            this.rbClassic.AutoSize = true;
            this.rbClassic.Checked = true;
            this.rbClassic.Location = new Point(380, 23);
            this.rbClassic.Name = "rbClassic";
            this.rbClassic.Size = new Size(72, 19);
            this.rbClassic.TabIndex = 7;
            this.rbClassic.TabStop = true;
            this.rbClassic.Text = "CAN 2.0";
            this.rbClassic.CheckedChanged += new EventHandler(this.Mode_CheckedChanged);
            
            this.rbFd.AutoSize = true;
            this.rbFd.Location = new Point(460, 23);
            this.rbFd.Name = "rbFd";
            this.rbFd.Size = new Size(69, 19);
            this.rbFd.TabIndex = 8;
            this.rbFd.Text = "CAN FD";
            this.rbFd.CheckedChanged += new EventHandler(this.Mode_CheckedChanged);
            
            // Classic Setup Panel
            this.panelClassicSetup.BorderStyle = BorderStyle.FixedSingle;
            this.panelClassicSetup.Controls.Add(this.lblBaudRateClassic);
            this.panelClassicSetup.Controls.Add(this.cbBaudRateClassic);
            this.panelClassicSetup.Controls.Add(this.lblClassicCurrent);
            this.panelClassicSetup.Location = new Point(330, 50);
            this.panelClassicSetup.Name = "panelClassicSetup";
            this.panelClassicSetup.Size = new Size(230, 112);
            this.panelClassicSetup.TabIndex = 9;
            
            this.lblBaudRateClassic.AutoSize = true;
            this.lblBaudRateClassic.Location = new Point(5, 10);
            this.lblBaudRateClassic.Name = "lblBaudRateClassic";
            this.lblBaudRateClassic.Size = new Size(68, 15);
            this.lblBaudRateClassic.TabIndex = 0;
            this.lblBaudRateClassic.Text = "Bit Rate";
            
            this.cbBaudRateClassic.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbBaudRateClassic.Location = new Point(72, 7);
            this.cbBaudRateClassic.Name = "cbBaudRateClassic";
            this.cbBaudRateClassic.Size = new Size(128, 23);
            this.cbBaudRateClassic.TabIndex = 1;

            this.lblClassicCurrent.AutoEllipsis = true;
            this.lblClassicCurrent.ForeColor = Color.DimGray;
            this.lblClassicCurrent.Location = new Point(8, 40);
            this.lblClassicCurrent.Name = "lblClassicCurrent";
            this.lblClassicCurrent.Size = new Size(214, 30);
            this.lblClassicCurrent.TabIndex = 3;
            this.lblClassicCurrent.Text = "Current: 125 kbit/s";
            
            // FD Setup Panel
            this.panelFdSetup.BorderStyle = BorderStyle.FixedSingle;

            this.rbIso.AutoSize = true;
            this.rbIso.Checked = true;
            this.rbIso.Location = new Point(75, 8);
            this.rbIso.Name = "rbIso";
            this.rbIso.Size = new Size(50, 19);
            this.rbIso.TabIndex = 20;
            this.rbIso.TabStop = true;
            this.rbIso.Text = "ISO";

            this.rbNonIso.AutoSize = true;
            this.rbNonIso.Location = new Point(130, 8);
            this.rbNonIso.Name = "rbNonIso";
            this.rbNonIso.Size = new Size(70, 19);
            this.rbNonIso.TabIndex = 21;
            this.rbNonIso.TabStop = true;
            this.rbNonIso.Text = "non-ISO";
            this.panelFdSetup.Controls.Add(this.lblFdBaudHeader);
            this.panelFdSetup.Controls.Add(this.lblNominalBaud);
            this.panelFdSetup.Controls.Add(this.cbNominalBaud);
            this.panelFdSetup.Controls.Add(this.lblDataBaud);
            this.panelFdSetup.Controls.Add(this.cbDataBaud);
            this.panelFdSetup.Controls.Add(this.lblFdCurrentNominal);
            this.panelFdSetup.Controls.Add(this.lblFdCurrentData);
            
            this.panelFdSetup.Location = new Point(330, 50);
            this.panelFdSetup.Name = "panelFdSetup";
            this.panelFdSetup.Size = new Size(230, 112);
            this.panelFdSetup.TabIndex = 10;
            this.panelFdSetup.Visible = false;

            this.lblFdBaudHeader.AutoSize = true;
            this.lblFdBaudHeader.Location = new Point(5, 10);
            this.lblFdBaudHeader.Name = "lblFdBaudHeader";
            this.lblFdBaudHeader.Size = new Size(68, 15);
            this.lblFdBaudHeader.TabIndex = 100;
            this.lblFdBaudHeader.Text = "Bit Rate";
            
            this.lblNominalBaud.AutoSize = true;
            this.lblNominalBaud.Location = new Point(5, 40);
            this.lblNominalBaud.Name = "lblNominalBaud";
            this.lblNominalBaud.Size = new Size(59, 15);
            this.lblNominalBaud.TabIndex = 0;
            this.lblNominalBaud.Text = "Nominal:";
            
            this.cbNominalBaud.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbNominalBaud.Location = new Point(72, 37);
            this.cbNominalBaud.Name = "cbNominalBaud";
            this.cbNominalBaud.Size = new Size(128, 23);
            this.cbNominalBaud.TabIndex = 1;
            
            this.lblDataBaud.AutoSize = true;
            this.lblDataBaud.Location = new Point(5, 72);
            this.lblDataBaud.Name = "lblDataBaud";
            this.lblDataBaud.Size = new Size(37, 15);
            this.lblDataBaud.TabIndex = 2;
            this.lblDataBaud.Text = "Data:";
            
            this.cbDataBaud.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbDataBaud.Location = new Point(72, 69);
            this.cbDataBaud.Name = "cbDataBaud";
            this.cbDataBaud.Size = new Size(128, 23);
            this.cbDataBaud.TabIndex = 3;

            this.lblFdCurrentNominal.AutoEllipsis = true;
            this.lblFdCurrentNominal.ForeColor = Color.DimGray;
            this.lblFdCurrentNominal.Location = new Point(8, 94);
            this.lblFdCurrentNominal.Name = "lblFdCurrentNominal";
            this.lblFdCurrentNominal.Size = new Size(102, 15);
            this.lblFdCurrentNominal.TabIndex = 5;
            this.lblFdCurrentNominal.Text = "N: 1M";

            this.lblFdCurrentData.AutoEllipsis = true;
            this.lblFdCurrentData.ForeColor = Color.DimGray;
            this.lblFdCurrentData.Location = new Point(112, 94);
            this.lblFdCurrentData.Name = "lblFdCurrentData";
            this.lblFdCurrentData.Size = new Size(110, 15);
            this.lblFdCurrentData.TabIndex = 6;
            this.lblFdCurrentData.Text = "D: 5M";

            // Filters
            this.lblFilterFrom.AutoSize = false;
            this.lblFilterFrom.Location = new Point(570, 25);
            this.lblFilterFrom.Name = "lblFilterFrom";
            this.lblFilterFrom.Size = new Size(119, 15);
            this.lblFilterFrom.TabIndex = 11;
            this.lblFilterFrom.Text = "Open Filter From ID:";
            this.lblFilterFrom.TextAlign = ContentAlignment.MiddleRight;
            
            this.txtFilterFrom.Location = new Point(689, 22);
            this.txtFilterFrom.Name = "txtFilterFrom";
            this.txtFilterFrom.Size = new Size(85, 23);
            this.txtFilterFrom.TabIndex = 12;
            this.txtFilterFrom.Text = "00000000";
            this.txtFilterFrom.TextAlign = HorizontalAlignment.Right;
            this.txtFilterFrom.MaxLength = 8;
            this.txtFilterFrom.CharacterCasing = CharacterCasing.Upper;
            this.txtFilterFrom.TextChanged += new EventHandler(this.FilterHex_TextChanged);
            
            this.lblFilterTo.AutoSize = false;
            this.lblFilterTo.Location = new Point(570, 50);
            this.lblFilterTo.Name = "lblFilterTo";
            this.lblFilterTo.Size = new Size(119, 15);
            this.lblFilterTo.TabIndex = 13;
            this.lblFilterTo.Text = "To:";
            this.lblFilterTo.TextAlign = ContentAlignment.MiddleRight;

            this.txtFilterTo.Location = new Point(689, 47);
            this.txtFilterTo.Name = "txtFilterTo";
            this.txtFilterTo.Size = new Size(85, 23);
            this.txtFilterTo.TabIndex = 14;
            this.txtFilterTo.Text = "1FFFFFFF";
            this.txtFilterTo.TextAlign = HorizontalAlignment.Right;
            this.txtFilterTo.MaxLength = 8;
            this.txtFilterTo.CharacterCasing = CharacterCasing.Upper;
            this.txtFilterTo.TextChanged += new EventHandler(this.FilterHex_TextChanged);

            this.btnFilterDefault.Location = new Point(582, 80);
            this.btnFilterDefault.Name = "btnFilterDefault";
            this.btnFilterDefault.Size = new Size(92, 30);
            this.btnFilterDefault.TabIndex = 15;
            this.btnFilterDefault.Text = "Reset Filter";
            this.btnFilterDefault.Click += new EventHandler(this.btnFilterDefault_Click);

            this.btnBitRateHelp.Name = "btnBitRateHelp";
            this.btnBitRateHelp.Size = new Size(18, 18);
            this.btnBitRateHelp.TabIndex = 18;
            this.btnBitRateHelp.FlatStyle = FlatStyle.Flat;
            this.btnBitRateHelp.FlatAppearance.BorderSize = 0;
            this.btnBitRateHelp.FlatAppearance.MouseOverBackColor = Color.Transparent;
            this.btnBitRateHelp.FlatAppearance.MouseDownBackColor = Color.Transparent;
            this.btnBitRateHelp.BackColor = SystemColors.Control;
            this.btnBitRateHelp.Text = string.Empty;
            this.btnBitRateHelp.Cursor = Cursors.Hand;
            this.btnBitRateHelp.UseVisualStyleBackColor = false;
            this.btnBitRateHelp.TabStop = false;
            this.tipUiHelp.SetToolTip(this.btnBitRateHelp, "Bit Rate Help");
            this.btnBitRateHelp.Paint += new PaintEventHandler(this.btnBitRateHelp_Paint);
            this.btnBitRateHelp.MouseEnter += new EventHandler(this.btnBitRateHelp_MouseEnter);
            this.btnBitRateHelp.MouseLeave += new EventHandler(this.btnBitRateHelp_MouseLeave);
            this.btnBitRateHelp.MouseDown += new MouseEventHandler(this.btnBitRateHelp_MouseDown);
            this.btnBitRateHelp.MouseUp += new MouseEventHandler(this.btnBitRateHelp_MouseUp);
            this.btnBitRateHelp.Click += new EventHandler(this.btnBitRateHelp_Click);
            
            this.btnStart.Location = new Point(680, 80);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new Size(92, 30);
            this.btnStart.TabIndex = 16;
            this.btnStart.Text = "Start";
            this.btnStart.Click += new EventHandler(this.btnStart_Click);
            
            this.btnStop.Location = new Point(680, 115);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new Size(92, 30);
            this.btnStop.TabIndex = 17;
            this.btnStop.Text = "Stop";
            this.btnStop.Click += new EventHandler(this.btnStop_Click);

            // Transmit Message
            this.grpTransmit.Controls.Add(this.lblTxId);
            this.grpTransmit.Controls.Add(this.txtTxId);
            this.grpTransmit.Controls.Add(this.lblTxLength);
            this.grpTransmit.Controls.Add(this.cbTxLength);
            this.grpTransmit.Controls.Add(this.lblTxData);
            this.grpTransmit.Controls.Add(this.btnEditData);
            this.grpTransmit.Controls.Add(this.grpTxFrameOptions);
            this.grpTransmit.Controls.Add(this.grpTxFdOptions);
            this.grpTransmit.Controls.Add(this.btnSend);

            this.grpTransmit.Location = new Point(10, 192);
            this.grpTransmit.Name = "grpTransmit";
            this.grpTransmit.Size = new Size(790, 160);
            this.grpTransmit.TabIndex = 1;
            this.grpTransmit.TabStop = false;
            this.grpTransmit.Text = "Transmit Message";
            
            this.lblTxId.AutoSize = true;
            this.lblTxId.Location = new Point(15, 25);
            this.lblTxId.Name = "lblTxId";
            this.lblTxId.Size = new Size(52, 15);
            this.lblTxId.TabIndex = 0;
            this.lblTxId.Text = "ID(Hex):";
            
            this.txtTxId.Location = new Point(75, 22);
            this.txtTxId.Name = "txtTxId";
            this.txtTxId.Size = new Size(120, 23);
            this.txtTxId.TabIndex = 1;
            this.txtTxId.Text = "7FF";
            this.txtTxId.MaxLength = 3;
            this.txtTxId.CharacterCasing = CharacterCasing.Upper;
            this.txtTxId.TextChanged += new EventHandler(this.TxtTxId_TextChanged);
            
            this.lblTxLength.AutoSize = true;
            this.lblTxLength.Location = new Point(210, 25);
            this.lblTxLength.Name = "lblTxLength";
            this.lblTxLength.Size = new Size(49, 15);
            this.lblTxLength.TabIndex = 2;
            this.lblTxLength.Text = "Length:";
            
            this.cbTxLength.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbTxLength.Location = new Point(260, 22);
            this.cbTxLength.Name = "cbTxLength";
            this.cbTxLength.Size = new Size(60, 23);
            this.cbTxLength.TabIndex = 3;
            
            this.lblTxData.AutoSize = true;
            this.lblTxData.Location = new Point(340, 25);
            this.lblTxData.Name = "lblTxData";
            this.lblTxData.Size = new Size(67, 15);
            this.lblTxData.TabIndex = 4;
            this.lblTxData.Text = "Data(Hex):";
            
            // Data Inputs (dynamically managed)
            
            this.btnEditData.Location = new Point(700, 20);
            this.btnEditData.Name = "btnEditData";
            this.btnEditData.Size = new Size(30, 23);
            this.btnEditData.TabIndex = 13;
            this.btnEditData.Text = "...";
            this.btnEditData.Click += new EventHandler(this.btnEditData_Click);
            
            // Options
            this.grpTxFrameOptions.Controls.Add(this.chkExtended);
            this.grpTxFrameOptions.Controls.Add(this.chkRemote);
            this.grpTxFrameOptions.Controls.Add(this.chkSelfReception);
            this.grpTxFrameOptions.Location = new Point(15, 55);
            this.grpTxFrameOptions.Name = "grpTxFrameOptions";
            this.grpTxFrameOptions.Size = new Size(240, 80);
            this.grpTxFrameOptions.TabIndex = 7;
            this.grpTxFrameOptions.TabStop = false;
            this.grpTxFrameOptions.Text = "Frame Options";
            
            this.chkExtended.AutoSize = true;
            this.chkExtended.Location = new Point(10, 20);
            this.chkExtended.Name = "chkExtended";
            this.chkExtended.Size = new Size(118, 19);
            this.chkExtended.TabIndex = 0;
            this.chkExtended.Text = "Extended Frame";
            this.chkExtended.CheckedChanged += new EventHandler(this.chkExtended_CheckedChanged);
            
            this.chkRemote.AutoSize = true;
            this.chkRemote.Location = new Point(10, 40);
            this.chkRemote.Name = "chkRemote";
            this.chkRemote.Size = new Size(120, 19);
            this.chkRemote.TabIndex = 1;
            this.chkRemote.Text = "Remote Request";
            
            this.chkSelfReception.AutoSize = true;
            this.chkSelfReception.Location = new Point(10, 60);
            this.chkSelfReception.Name = "chkSelfReception";
            this.chkSelfReception.Size = new Size(157, 19);
            this.chkSelfReception.TabIndex = 2;
            this.chkSelfReception.Text = "Self Reception Request";
            
            // FD Options
            this.grpTxFdOptions.Controls.Add(this.chkTxFdFrame);
            this.grpTxFdOptions.Controls.Add(this.chkTxBRS);
            this.grpTxFdOptions.Location = new Point(270, 55);
            this.grpTxFdOptions.Name = "grpTxFdOptions";
            this.grpTxFdOptions.Size = new Size(240, 80);
            this.grpTxFdOptions.TabIndex = 8;
            this.grpTxFdOptions.TabStop = false;
            this.grpTxFdOptions.Text = "FD Options";
            
            this.chkTxFdFrame.AutoSize = true;
            this.chkTxFdFrame.Location = new Point(10, 20);
            this.chkTxFdFrame.Name = "chkTxFdFrame";
            this.chkTxFdFrame.Size = new Size(108, 19);
            this.chkTxFdFrame.TabIndex = 0;
            this.chkTxFdFrame.Text = "CAN FD Frame";
            this.chkTxFdFrame.CheckedChanged += (s, e) => { UpdateTxOptionState(); };
            
            this.chkTxBRS.AutoSize = true;
            this.chkTxBRS.Location = new Point(10, 40);
            this.chkTxBRS.Name = "chkTxBRS";
            this.chkTxBRS.Size = new Size(141, 19);
            this.chkTxBRS.TabIndex = 1;
            this.chkTxBRS.Text = "BRS (Bit Rate Switch)";

            this.btnSend.Location = new Point(631, 75);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new Size(139, 50);
            this.btnSend.TabIndex = 9;
            this.btnSend.Text = "Send Message";
            this.btnSend.Click += new EventHandler(this.btnSend_Click);

            // Receive Message
            this.grpReceive.Controls.Add(this.gridRx);
            this.grpReceive.Controls.Add(this.btnClearOverrun);
            this.grpReceive.Controls.Add(this.btnClearMessages);
            this.grpReceive.Controls.Add(this.btnMessageCount);
            this.grpReceive.Controls.Add(this.btnReceive);

            this.grpReceive.Location = new Point(10, 361);
            this.grpReceive.Name = "grpReceive";
            this.grpReceive.Size = new Size(790, 220);
            this.grpReceive.TabIndex = 2;
            this.grpReceive.TabStop = false;
            this.grpReceive.Text = "Receive Message";
            this.gridRx.AllowUserToAddRows = false;
            this.gridRx.AllowUserToDeleteRows = false;
            this.gridRx.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.gridRx.Columns.AddRange(new DataGridViewColumn[] {
            this.colTime,
            this.colId,
            this.colType,
            this.colLen,
            this.colData});
            this.gridRx.CellPainting += new DataGridViewCellPaintingEventHandler(this.GridRx_CellPainting);
            
            this.gridRx.Location = new Point(15, 20);
            this.gridRx.Name = "gridRx";
            this.gridRx.ReadOnly = true;
            this.gridRx.RowHeadersVisible = false;
            this.gridRx.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.gridRx.Size = new Size(760, 150);
            this.gridRx.TabIndex = 0;
            this.gridRx.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            this.gridRx.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            
            this.colTime.HeaderText = "Time";
            this.colTime.Name = "colTime";
            this.colTime.ReadOnly = true;
            this.colId.HeaderText = "ID";
            this.colId.Name = "colId";
            this.colId.ReadOnly = true;
            this.colType.HeaderText = "Type";
            this.colType.Name = "colType";
            this.colType.ReadOnly = true;
            this.colLen.HeaderText = "Length";
            this.colLen.Name = "colLen";
            this.colLen.ReadOnly = true;
            this.colData.HeaderText = "Data (Hex)";
            this.colData.Name = "colData";
            this.colData.ReadOnly = true;
            
            this.btnClearOverrun.Location = new Point(15, 180);
            this.btnClearOverrun.Name = "btnClearOverrun";
            this.btnClearOverrun.Size = new Size(150, 30);
            this.btnClearOverrun.TabIndex = 1;
            this.btnClearOverrun.Text = "Clear Data Overrun";
            this.btnClearOverrun.Click += new EventHandler(this.btnClearOverrun_Click);
            
            this.btnClearMessages.Location = new Point(190, 180);
            this.btnClearMessages.Name = "btnClearMessages";
            this.btnClearMessages.Size = new Size(130, 30);
            this.btnClearMessages.TabIndex = 2;
            this.btnClearMessages.Text = "Clear Messages";
            this.btnClearMessages.Click += new EventHandler(this.btnClearMessages_Click);
            
            this.btnMessageCount.Location = new Point(340, 180);
            this.btnMessageCount.Name = "btnMessageCount";
            this.btnMessageCount.Size = new Size(130, 30);
            this.btnMessageCount.TabIndex = 3;
            this.btnMessageCount.Text = "Message Count";
            this.btnMessageCount.Click += new EventHandler(this.btnMessageCount_Click);
            
            this.btnReceive.Location = new Point(500, 180);
            this.btnReceive.Name = "btnReceive";
            this.btnReceive.Size = new Size(140, 30);
            this.btnReceive.TabIndex = 4;
            this.btnReceive.Text = "Receive Message";
            this.btnReceive.Click += new EventHandler(this.btnReceive_Click);

            // Status
            this.statusStrip.Items.AddRange(new ToolStripItem[] {
                this.overrunLabel,
                this.statusLabel,
                this.nodeStateLabel,
                this.versionLabel});
            this.statusStrip.Location = new Point(0, 598);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new Size(820, 22);
            this.statusStrip.TabIndex = 3;
            this.overrunLabel.Name = "overrunLabel";
            this.overrunLabel.Text = string.Empty;
            this.overrunLabel.ForeColor = Color.Firebrick;
            this.overrunLabel.Font = new Font(this.statusStrip.Font, FontStyle.Bold);
            this.overrunLabel.AutoSize = false;
            this.overrunLabel.Width = 84;
            this.overrunLabel.TextAlign = ContentAlignment.MiddleLeft;
            this.overrunLabel.Margin = new Padding(0, 0, 8, 0);

            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new Size(83, 17);
            this.statusLabel.Text = "Status: Ready";
            this.statusLabel.Spring = true;
            this.statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.nodeStateLabel.Name = "nodeStateLabel";
            this.nodeStateLabel.Text = "State: Disconnected";
            this.nodeStateLabel.ForeColor = Color.DimGray;
            this.nodeStateLabel.Margin = new Padding(6, 0, 6, 0);
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Text = "v2.0";
            this.versionLabel.Alignment = ToolStripItemAlignment.Right;
            this.versionLabel.IsLink = true;
            this.versionLabel.Click += new EventHandler(this.btnVersion_Click);

            this.ClientSize = new Size(820, 620);
            this.Controls.Add(this.grpSetup);
            this.Controls.Add(this.grpTransmit);
            this.Controls.Add(this.grpReceive);
            this.Controls.Add(this.statusStrip);
            this.Name = "MainForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "BrataVan Tool";
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;

            this.grpSetup.ResumeLayout(false);
            this.grpSetup.PerformLayout();
            this.panelClassicSetup.ResumeLayout(false);
            this.panelClassicSetup.PerformLayout();
            this.panelFdSetup.ResumeLayout(false);
            this.panelFdSetup.PerformLayout();
            this.grpTransmit.ResumeLayout(false);
            this.grpTransmit.PerformLayout();
            this.grpTxFrameOptions.ResumeLayout(false);
            this.grpTxFrameOptions.PerformLayout();
            this.grpTxFdOptions.ResumeLayout(false);
            this.grpTxFdOptions.PerformLayout();
            this.grpReceive.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.gridRx)).EndInit();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

            ConfigureBitRateHelpButton();
            UpdateBitRateHelpButtonPosition();
        }

        /// <summary>
        /// Fills the combos with placeholder and default items, then wires change handlers. The
        /// bit-rate handlers are attached only after the default SelectedIndex is set, so the
        /// initial selections do not run OnBaudRateChanged or open the custom dialog.
        /// </summary>
        private void InitializeComboData()
        {
            cbDevice.Items.Add("Board...");
            cbDevice.SelectedIndex = 0;
            
            cbController.Items.Add("Select a Device...");
            cbController.SelectedIndex = 0;
            cbController.Enabled = false;

            cbDevice.DropDown += CbDevice_DropDown;
            cbDevice.SelectedIndexChanged += (s, e) => UpdatePortList();
            // Puts the window into the disconnected state, which also stops any poll loop and
            // shows "State: Disconnected".
            SetUiState(0);
            btnOpen.Enabled = false;

            cbBaudRateClassic.Items.AddRange(new object[] { 
                "10 kbit/s", "20 kbit/s", "50 kbit/s", "100 kbit/s", "125 kbit/s", 
                "250 kbit/s", "500 kbit/s", "800 kbit/s", "1 Mbit/s", UserDefinedBaudText 
            });
            if (cbBaudRateClassic.Items.Count > 0) cbBaudRateClassic.SelectedIndex = 4; // 125kbit/s
            cbBaudRateClassic.DropDownWidth = 170;
            
            // Nominal Baud Rates for FD
            cbNominalBaud.Items.AddRange(new object[] { 
                "125 kbit/s", 
                "250 kbit/s", "500 kbit/s", "800 kbit/s", "1 Mbit/s", UserDefinedBaudText 
            });
            if (cbNominalBaud.Items.Count > 0) cbNominalBaud.SelectedIndex = 4; // 1 Mbit
            cbNominalBaud.DropDownWidth = 170;
            
            // Data Rates for FD
            cbDataBaud.Items.AddRange(new object[] { 
                "500 kbit/s", "1 Mbit/s", "2 Mbit/s", "5 Mbit/s", UserDefinedBaudText 
            });
            if (cbDataBaud.Items.Count > 0) cbDataBaud.SelectedIndex = 3; // 5 Mbit
            cbDataBaud.DropDownWidth = 170;

            // Seeds the cancel fallbacks with the defaults just selected; if a combo has no
            // selection, the field keeps its initial value.
            _lastClassicSelection = cbBaudRateClassic.SelectedItem?.ToString() ?? _lastClassicSelection;
            _lastNominalSelection = cbNominalBaud.SelectedItem?.ToString() ?? _lastNominalSelection;
            _lastDataSelection = cbDataBaud.SelectedItem?.ToString() ?? _lastDataSelection;

            PopulateTxLength(false);
            UpdateDataUI();
            cbBaudRateClassic.SelectedIndexChanged += OnBaudRateChanged;
            cbNominalBaud.SelectedIndexChanged += OnBaudRateChanged;
            cbDataBaud.SelectedIndexChanged += OnBaudRateChanged;
            cbTxLength.SelectedIndexChanged += (s, e) => { UpdateDataInputState(); };
            rbClassic.CheckedChanged += new EventHandler(this.Mode_CheckedChanged);
            rbFd.CheckedChanged += new EventHandler(this.Mode_CheckedChanged);
            rbIso.CheckedChanged += (s, e) => { UpdateTxOptionState(); };
            rbNonIso.CheckedChanged += (s, e) => { UpdateTxOptionState(); };
            UpdateBaudSummaryLabels();
        }

        /// <summary>
        /// Clears the in-progress flag and the pause deadline, so the first poll after Start is
        /// neither skipped nor paused.
        /// </summary>
        private void InitializeStatusPolling()
        {
            _statusPollInProgress = 0;
            Interlocked.Exchange(ref _statusPollPauseUntilTicks, 0);
        }

        /// <summary>
        /// Clips the help button to a circle, re-clips it whenever it is resized, and disposes the
        /// shared tooltip when the form is disposed.
        /// </summary>
        private void ConfigureBitRateHelpButton()
        {
            ApplyBitRateHelpButtonRegion();
            this.btnBitRateHelp.Resize += (s, e) => ApplyBitRateHelpButtonRegion();
            this.Disposed += (s, e) =>
            {
                this.tipUiHelp?.Dispose();
            };
        }

        /// <summary>
        /// Replaces the button's region with an ellipse filling its bounds. The previous region is
        /// disposed only after the new one is assigned, so the control never holds a disposed
        /// region.
        /// </summary>
        private void ApplyBitRateHelpButtonRegion()
        {
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                path.AddEllipse(0, 0, this.btnBitRateHelp.Width, this.btnBitRateHelp.Height);
                Region? oldRegion = this.btnBitRateHelp.Region;
                this.btnBitRateHelp.Region = new Region(path);
                oldRegion?.Dispose();
            }
        }

        /// <summary>
        /// Places the help button 4 px right of the active bit-rate combo, vertically centred on
        /// it, in grpSetup coordinates. With the designer sizes in classic mode, the combo at
        /// (72,7) inside the panel at (330,50) gives an anchor of (402,57), so x = 402 + 128 + 4 =
        /// 534 and y = 57 + (23 − 18) / 2 = 59.
        /// </summary>
        private void UpdateBitRateHelpButtonPosition()
        {
            var host = this.grpSetup;
            var selector = this.rbFd.Checked ? this.cbDataBaud : this.cbBaudRateClassic;
            this.tipUiHelp.SetToolTip(this.btnBitRateHelp, "Bit Rate Help");
            if (!Equals(this.btnBitRateHelp.Parent, host))
            {
                host.Controls.Add(this.btnBitRateHelp);
            }

            Point anchorInHost = Equals(selector.Parent, host)
                ? selector.Location
                : new Point(selector.Parent.Left + selector.Left, selector.Parent.Top + selector.Top);

            int x = anchorInHost.X + selector.Width + 4;
            int y = anchorInHost.Y + ((selector.Height - this.btnBitRateHelp.Height) / 2);
            this.btnBitRateHelp.Location = new Point(x, y);
            this.btnBitRateHelp.BringToFront();
        }

        private void btnBitRateHelp_MouseEnter(object? sender, EventArgs e)
        {
            this._bitRateHelpHover = true;
            this.btnBitRateHelp.Invalidate();
        }

        /// <summary>
        /// Clears both flags, so a press that is dragged off the button does not stay drawn as
        /// pressed.
        /// </summary>
        private void btnBitRateHelp_MouseLeave(object? sender, EventArgs e)
        {
            this._bitRateHelpHover = false;
            this._bitRateHelpPressed = false;
            this.btnBitRateHelp.Invalidate();
        }

        /// <summary>
        /// Only the left button sets the pressed look, while MouseUp clears it for any button.
        /// </summary>
        private void btnBitRateHelp_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this._bitRateHelpPressed = true;
                this.btnBitRateHelp.Invalidate();
            }
        }

        private void btnBitRateHelp_MouseUp(object? sender, MouseEventArgs e)
        {
            this._bitRateHelpPressed = false;
            this.btnBitRateHelp.Invalidate();
        }

        /// <summary>
        /// Owner-draws the 18×18 help button: a vertical gradient ellipse with a border, a faint
        /// highlight arc over the top half, then an "i" made of a 2×2 dot and a 2×6 stem. For width
        /// 18 the stem sits at x = (18 − 2) / 2 = 8 and y = 18 / 2 − 1 = 8, and the dot at (8,4).
        /// </summary>
        private void btnBitRateHelp_Paint(object? sender, PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Rectangle outer = new Rectangle(1, 1, this.btnBitRateHelp.Width - 3, this.btnBitRateHelp.Height - 3);

            Color startColor = Color.FromArgb(239, 243, 250);
            Color endColor = Color.FromArgb(223, 232, 245);
            Color borderColor = Color.FromArgb(129, 147, 178);
            Color textColor = Color.FromArgb(54, 87, 137);

            if (this._bitRateHelpHover)
            {
                startColor = Color.FromArgb(231, 238, 248);
                endColor = Color.FromArgb(208, 222, 241);
                borderColor = Color.FromArgb(103, 129, 170);
            }

            if (this._bitRateHelpPressed)
            {
                startColor = Color.FromArgb(199, 214, 236);
                endColor = Color.FromArgb(178, 198, 228);
                borderColor = Color.FromArgb(82, 110, 153);
                textColor = Color.FromArgb(37, 72, 124);
            }

            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                outer,
                startColor,
                endColor,
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            using (var border = new Pen(borderColor))
            {
                e.Graphics.FillEllipse(brush, outer);
                e.Graphics.DrawEllipse(border, outer);
            }

            Rectangle highlight = new Rectangle(outer.X + 1, outer.Y + 1, outer.Width - 2, outer.Height / 2);
            using (var inner = new Pen(Color.FromArgb(110, Color.White)))
            {
                e.Graphics.DrawArc(inner, highlight, 200f, 140f);
            }

            int stemWidth = 2;
            int stemHeight = 6;
            int stemX = (this.btnBitRateHelp.Width - stemWidth) / 2;
            int stemY = (this.btnBitRateHelp.Height / 2) - 1;

            using (var textBrush = new SolidBrush(textColor))
            {
                e.Graphics.FillEllipse(textBrush, (this.btnBitRateHelp.Width / 2) - 1, 4, 2, 2);
                e.Graphics.FillRectangle(textBrush, stemX, stemY, stemWidth, stemHeight);
            }
        }

        /// <summary>
        /// Sets the pause deadline to now plus the given time; zero or negative values are ignored.
        /// The deadline is overwritten rather than extended, so the most recent call decides when
        /// polling resumes.
        /// </summary>
        private void PauseStatusPolling(int milliseconds = StatusPollCommandPauseMs)
        {
            if (milliseconds <= 0)
                return;

            long untilTicks = DateTime.UtcNow.Ticks + TimeSpan.FromMilliseconds(milliseconds).Ticks;
            Interlocked.Exchange(ref _statusPollPauseUntilTicks, untilTicks);
        }

        /// <summary>
        /// A stored deadline of 0 always means not paused. Otherwise polling is paused until the
        /// current UTC ticks pass the deadline.
        /// </summary>
        private bool IsStatusPollingPaused()
        {
            long untilTicks = Interlocked.Read(ref _statusPollPauseUntilTicks);
            return untilTicks > 0 && DateTime.UtcNow.Ticks < untilTicks;
        }

        /// <summary>
        /// Stops any earlier loop first, so the form runs at most one poll loop. The loop polls,
        /// sleeps 500 ms, and while paused re-checks every 50 ms without polling. Both Task.Delay
        /// calls take the token, so cancellation ends the wait at once.
        /// </summary>
        private void StartStatusPolling()
        {
            StopStatusPolling();
            _statusPollCts = new CancellationTokenSource();
            var token = _statusPollCts.Token;
            _statusPollTask = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    if (IsStatusPollingPaused())
                    {
                        try
                        {
                            await Task.Delay(StatusPollPauseCheckIntervalMs, token).ConfigureAwait(false);
                        }
                        catch (TaskCanceledException)
                        {
                            // Task.Delay throws TaskCanceledException when the token is cancelled
                            // during the wait; breaking here ends the loop quietly.
                            break;
                        }
                        continue;
                    }

                    PollNodeStateBackground();

                    try
                    {
                        await Task.Delay(StatusPollIntervalMs, token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }, token);
        }

        /// <summary>
        /// Detaches the fields first, so a later StartStatusPolling gets fresh ones, and then
        /// cancels. The source is disposed only after the task has finished, because the loop's
        /// pending Delay still holds its token. This method does not wait for a poll already in
        /// flight; PollNodeState's lock and connection re-check cover that case.
        /// </summary>
        private void StopStatusPolling()
        {
            var cts = _statusPollCts;
            var task = _statusPollTask;
            if (cts == null)
                return;

            _statusPollCts = null;
            _statusPollTask = null;
            try
            {
                cts.Cancel();
            }
            catch
            {
                // ignore
            }

            if (task != null)
            {
                task.ContinueWith(_ =>
                {
                    cts.Dispose();
                }, TaskScheduler.Default);
            }
            else
            {
                cts.Dispose();
            }
        }

        private void PollNodeStateBackground()
        {
            // Only one poll runs at a time: if the flag was already 1, this call returns without
            // polling. The finally block resets the flag even when PollNodeState throws.
            if (Interlocked.Exchange(ref _statusPollInProgress, 1) != 0)
                return;

            try
            {
                PollNodeState();
            }
            finally
            {
                Interlocked.Exchange(ref _statusPollInProgress, 0);
            }
        }

        private void InitializeStatusFonts()
        {
            _nodeStateFontRegular = nodeStateLabel.Font;
            _nodeStateFontBold = new Font(nodeStateLabel.Font, FontStyle.Bold);
        }

        /// <summary>
        /// Reads device status under the I/O lock, then updates the labels after releasing it.
        /// FD-capable devices report the node state directly through cnio_get_error_status. Other
        /// devices get a state derived from status flags and the two error counters. If cnio_status
        /// fails, the state shows Unknown and the overrun indicator is left as it was.
        /// </summary>
        private void PollNodeState()
        {
            if (!_isConnected)
            {
                UpdateNodeStateText("State: Disconnected", Color.DimGray);
                UpdateOverrunIndicator(false);
                return;
            }

            bool lockTaken = false;
            bool isFdCapable = false;
            uint statusValue = 0;
            bool statusOk = false;
            bool hasOverrun = false;
            int fdState = 1;
            LORVOVIK.CanErrorStatus fdStatus = default;
            byte txErrorCounter = 0;
            byte rxErrorCounter = 0;
            bool ccCountersOk = false;
            LORVOVIK.CanNodeState ccDerivedState = LORVOVIK.CanNodeState.CAN_STATE_ACTIVE;

            try
            {
                // Skips this poll instead of blocking when a UI command holds the lock; the next
                // poll runs 500 ms later.
                if (!Monitor.TryEnter(_portIoLock))
                    return;
                lockTaken = true;
                // Checked again under the lock, because btnClose may have closed and cleared the
                // handle between the first check and acquiring the lock.
                if (!_isConnected)
                    return;

                // cnio_status returns 1 on success, and bit 0x02 of the returned word is read as
                // data overrun.
                statusOk = LORVOVIK.BrataVanAPI.cnio_status(_hPort, out statusValue) == 1;
                if (statusOk)
                {
                    hasOverrun = (statusValue & 0x00000002) != 0;
                }

                isFdCapable = _isFdCapable;
                if (isFdCapable)
                {
                    fdState = LORVOVIK.BrataVanAPI.cnio_get_error_status(_hPort, ref fdStatus);
                }
                else if (statusOk)
                {
                    // Checks run in order of precedence: the bus-off flag 0x80, then PASSIVE if
                    // either counter is 128 or more, then WARNING for flag 0x40 or either counter
                    // at 96 or more, else ACTIVE. For example, TX = 100 and RX = 0 with no flags
                    // gives WARNING. If the counters cannot be read, only the flags decide.
                    ccCountersOk = TryGetLegacyErrorCounters(_hPort, out txErrorCounter, out rxErrorCounter);

                    // CC bus-off status flag.
                    if ((statusValue & 0x00000080) != 0)
                    {
                        ccDerivedState = LORVOVIK.CanNodeState.CAN_STATE_BUS_OFF;
                    }
                    else if (ccCountersOk &&
                             (txErrorCounter >= LegacyErrorPassiveThreshold || rxErrorCounter >= LegacyErrorPassiveThreshold))
                    {
                        ccDerivedState = LORVOVIK.CanNodeState.CAN_STATE_PASSIVE;
                    }
                    // CC TX error-warning status flag, or counter crossing warning threshold.
                    else if ((statusValue & 0x00000040) != 0 ||
                             (ccCountersOk && (txErrorCounter >= LegacyErrorWarningThreshold || rxErrorCounter >= LegacyErrorWarningThreshold)))
                    {
                        ccDerivedState = LORVOVIK.CanNodeState.CAN_STATE_WARNING;
                    }
                    else
                    {
                        ccDerivedState = LORVOVIK.CanNodeState.CAN_STATE_ACTIVE;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_portIoLock);
            }

            if (!statusOk)
            {
                UpdateNodeStateText("State: Unknown", Color.DimGray);
                return;
            }

            UpdateOverrunIndicator(hasOverrun);

            if (isFdCapable)
            {
                if (fdState != 1)
                {
                    UpdateNodeStateText("State: Unknown", Color.DimGray);
                }
                else
                {
                    UpdateNodeStateLabel(fdStatus.node_state);
                }
            }
            else
            {
                UpdateNodeStateLabel(ccDerivedState);
            }
        }

        /// <summary>
        /// Reads the TX and RX error counters through DeviceIoControl, and each call must succeed
        /// and return at least one byte. Both out parameters stay 0 unless both reads succeed, so a
        /// partial result is never reported.
        /// </summary>
        private bool TryGetLegacyErrorCounters(IntPtr hPort, out byte txErr, out byte rxErr)
        {
            txErr = 0;
            rxErr = 0;
            uint bytesReturned;
            byte txBuf = 0;
            byte rxBuf = 0;
            bool okTx = DeviceIoControl(hPort, IOCTL_SELMERIA_CPORT_GET_TX_ERROR_COUNTER_REGISTER, IntPtr.Zero, 0, out txBuf, 1, out bytesReturned, IntPtr.Zero) && bytesReturned >= 1;
            bool okRx = DeviceIoControl(hPort, IOCTL_SELMERIA_CPORT_GET_RX_ERROR_COUNTER_REGISTER, IntPtr.Zero, 0, out rxBuf, 1, out bytesReturned, IntPtr.Zero) && bytesReturned >= 1;
            if (!okTx || !okRx)
                return false;

            txErr = txBuf;
            rxErr = rxBuf;
            return true;
        }

        /// <summary>
        /// Maps each node state to the label text and colour, in bold. Any other value shows "State
        /// Unknown" in grey and regular weight.
        /// </summary>
        private void UpdateNodeStateLabel(LORVOVIK.CanNodeState state)
        {
            string text;
            Color color;
            bool bold;

            switch (state)
            {
                case LORVOVIK.CanNodeState.CAN_STATE_ACTIVE:
                    text = "ACTIVE";
                    color = Color.ForestGreen;
                    bold = true;
                    break;
                case LORVOVIK.CanNodeState.CAN_STATE_WARNING:
                    text = "Error WARNING";
                    color = Color.DarkOrange;
                    bold = true;
                    break;
                case LORVOVIK.CanNodeState.CAN_STATE_PASSIVE:
                    text = "Error PASSIVE";
                    color = Color.OrangeRed;
                    bold = true;
                    break;
                case LORVOVIK.CanNodeState.CAN_STATE_BUS_OFF:
                    text = "BUS OFF";
                    color = Color.Firebrick;
                    bold = true;
                    break;
                default:
                    text = "State Unknown";
                    color = Color.DimGray;
                    bold = false;
                    break;
            }

            UpdateNodeStateText(text, color, bold);
        }

        /// <summary>
        /// May be called from the poll task. Off the UI thread it re-posts itself with BeginInvoke,
        /// and it returns early when the form is disposed, disposing or has no handle, because
        /// BeginInvoke needs a live handle.
        /// </summary>
        private void UpdateNodeStateText(string labelText, Color color, bool bold = false)
        {
            if (this.IsDisposed || this.Disposing)
                return;

            if (this.InvokeRequired)
            {
                if (!this.IsHandleCreated || this.Disposing)
                    return;

                this.BeginInvoke(new Action(() => UpdateNodeStateText(labelText, color, bold)));
                return;
            }

            nodeStateLabel.Text = labelText;
            nodeStateLabel.ForeColor = color;
            nodeStateLabel.Font = bold ? _nodeStateFontBold! : _nodeStateFontRegular!;
        }

        /// <summary>
        /// Marshals to the UI thread like UpdateNodeStateText. Clear Data Overrun is enabled only
        /// while an overrun is shown and the receive group is enabled, that is, in the started
        /// state.
        /// </summary>
        private void UpdateOverrunIndicator(bool hasOverrun)
        {
            if (this.IsDisposed || this.Disposing)
                return;

            if (this.InvokeRequired)
            {
                if (!this.IsHandleCreated || this.Disposing)
                    return;

                this.BeginInvoke(new Action(() => UpdateOverrunIndicator(hasOverrun)));
                return;
            }

            overrunLabel.Text = hasOverrun ? "OVERRUN" : string.Empty;
            btnClearOverrun.Enabled = grpReceive.Enabled && hasOverrun;
        }

        /// <summary>
        /// A preset choice is remembered as the cancel fallback and the summaries are refreshed.
        /// Choosing User Defined opens the editor instead. Changes made by code itself are ignored
        /// through _baudSelectionInternalChange.
        /// </summary>
        private void OnBaudRateChanged(object sender, EventArgs e)
        {
            if (_baudSelectionInternalChange)
                return;

            ComboBox? cb = sender as ComboBox;
            if (cb == null || cb.SelectedItem == null)
                return;

            string selectedText = cb.SelectedItem.ToString()!;
            if (!string.Equals(selectedText, UserDefinedBaudText, StringComparison.Ordinal))
            {
                UpdateLastBaudSelection(cb, selectedText);
                UpdateBaudSummaryLabels();
                return;
            }

            OpenCustomBaudEditor(cb);
        }

        /// <summary>
        /// Opens CustomBaudForm seeded from the stored values for the nominal or data side. On OK
        /// it copies the dialog's BTR pair or its segment values back into the matching _custom*
        /// fields, and it re-selects User Defined under the guard flag. On cancel it restores the
        /// last preset. FD capability, not the selected mode, decides which kind of editor is
        /// requested.
        /// </summary>
        private void OpenCustomBaudEditor(ComboBox cb)
        {
            if (cb == null)
                return;
            if (!string.Equals(cb.SelectedItem?.ToString() ?? string.Empty, UserDefinedBaudText, StringComparison.Ordinal))
                return;

            bool isData = cb == cbDataBaud;
            bool isFd = _isFdCapable;
            string fallbackSelection = GetLastBaudSelection(cb);

            string btr0 = _customBtr0;
            string btr1 = _customBtr1;
            uint prop = isData ? _customDataProp : _customNominalProp;
            uint seg1 = isData ? _customDataSeg1 : _customNominalSeg1;
            uint seg2 = isData ? _customDataSeg2 : _customNominalSeg2;
            // The data editor is seeded with the nominal prescaler, not the stored data one, and a
            // zero prescaler is raised to 1.
            uint prescaler = isData ? GetNominalPrescalerForDataEditor() : _customNominalPrescaler;
            if (prescaler == 0) prescaler = 1;
            bool tdc = isData ? _customDataTdcEnable : false;

            using (var dlg = new CustomBaudForm(isFd, isData, prescaler, btr0, btr1, prop, seg1, seg2, prescaler, tdc))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _customBoardType = dlg.BoardType;
                    if (_customBoardType == 1)
                    {
                        _customBtr0 = dlg.Btr0Hex;
                        _customBtr1 = dlg.Btr1Hex;
                        SetStatus($"Custom Bit Rate (Type 1): BTR0={_customBtr0}, BTR1={_customBtr1}");
                    }
                    else
                    {
                        if (isData)
                        {
                            _customDataPrescaler = dlg.Prescaler;
                            _customDataProp = dlg.PropSeg;
                            _customDataSeg1 = dlg.Seg1;
                            _customDataSeg2 = dlg.Seg2;
                            _customDataSjw = dlg.Sjw;
                            _customDataTdcEnable = dlg.TdcEnable;
                            SetStatus($"Custom Data Baud: Prescaler={_customDataPrescaler}, Prop={_customDataProp}, Seg1={_customDataSeg1}, Seg2={_customDataSeg2}, TDC={_customDataTdcEnable}");
                        }
                        else
                        {
                            _customNominalPrescaler = dlg.Prescaler;
                            _customNominalProp = dlg.PropSeg;
                            _customNominalSeg1 = dlg.Seg1;
                            _customNominalSeg2 = dlg.Seg2;
                            _customNominalSjw = dlg.Sjw;
                            // Saving a nominal timing also copies its prescaler into the data
                            // prescaler, so both phases share one prescaler afterwards.
                            _customDataPrescaler = dlg.Prescaler;
                            SetStatus($"Custom Nominal Baud: Prescaler={_customNominalPrescaler}, Prop={_customNominalProp}, Seg1={_customNominalSeg1}, Seg2={_customNominalSeg2}");
                        }
                    }

                    // Re-selecting the item would raise SelectedIndexChanged; the flag keeps
                    // OnBaudRateChanged from reopening the dialog.
                    _baudSelectionInternalChange = true;
                    try
                    {
                        cb.SelectedItem = UserDefinedBaudText;
                    }
                    finally
                    {
                        _baudSelectionInternalChange = false;
                    }
                    UpdateBaudSummaryLabels();
                }
                else
                {
                    // Restore previous selection if cancelled
                    RestoreBaudSelection(cb, fallbackSelection);
                }
            }

            UpdateBaudSummaryLabels();
        }

        /// <summary>
        /// A custom nominal selection returns the stored prescaler. Otherwise the preset timing
        /// from GetNominalTiming is used, and every preset there uses prescaler 1. A zero
        /// prescaler, or any exception, falls back to the stored value or 1.
        /// </summary>
        private uint GetNominalPrescalerForDataEditor()
        {
            if (IsCustomBaudSelection(cbNominalBaud.SelectedItem?.ToString()))
                return _customNominalPrescaler != 0 ? _customNominalPrescaler : 1u;

            try
            {
                var nominal = GetNominalTiming();
                return (uint)(nominal.prescaler != 0 ? nominal.prescaler : 1);
            }
            catch
            {
                return _customNominalPrescaler != 0 ? _customNominalPrescaler : 1u;
            }
        }

        /// <summary>
        /// Selects the remembered preset if the combo still has it. Otherwise it selects the item
        /// just before User Defined: in the classic list that item is at index 9, so index 8, "1
        /// Mbit/s", is chosen. If User Defined is first or absent, index 0 is chosen.
        /// </summary>
        private void RestoreBaudSelection(ComboBox cb, string? fallbackSelection)
        {
            _baudSelectionInternalChange = true;
            try
            {
                if (!string.IsNullOrEmpty(fallbackSelection) && cb.Items.Contains(fallbackSelection))
                {
                    cb.SelectedItem = fallbackSelection;
                    return;
                }

                int userDefinedIndex = cb.Items.IndexOf(UserDefinedBaudText);
                int fallback = userDefinedIndex > 0 ? userDefinedIndex - 1 : 0;
                if (cb.Items.Count > 0)
                    cb.SelectedIndex = fallback;
            }
            finally
            {
                _baudSelectionInternalChange = false;
            }
            UpdateBaudSummaryLabels();
        }

        /// <summary>
        /// Uses whole units when the value divides evenly: 125000 gives "125 kbit/s" and 1000000
        /// gives "1 Mbit/s". Otherwise it falls back to grouped digits, so 1500 gives "1,500 bps"
        /// under a culture that groups with commas.
        /// </summary>
        private static string FormatBitRateLabel(ulong bps)
        {
            if (bps % 1_000_000UL == 0)
                return $"{bps / 1_000_000UL} Mbit/s";
            if (bps % 1_000UL == 0)
                return $"{bps / 1_000UL} kbit/s";
            return $"{bps:N0} bps";
        }


        /// <summary>
        /// Always three decimals in the largest unit reached, rounding midpoints away from zero:
        /// 1,000,000 gives "1.000 Mbit/s" and 666,666.67 gives "666.667 kbit/s".
        /// </summary>
        private static string FormatBitRateLabel(double bps)
        {
            static string FormatScaled(double value, string unit)
            {
                double rounded = Math.Round(value, 3, MidpointRounding.AwayFromZero);
                return $"{rounded:0.000} {unit}";
            }

            if (bps >= 1_000_000)
                return FormatScaled(bps / 1_000_000, "Mbit/s");
            if (bps >= 1000)
                return FormatScaled(bps / 1000, "kbit/s");
            return FormatScaled(bps, "bps");
        }

        /// <summary>
        /// Recognises only the nine BTR pairs that GetClassicBaudCode uses for its presets, and
        /// reports that preset's rate. Non-hex text or any other pair returns false, and the
        /// classic summary then shows "Custom".
        /// </summary>
        private static bool TryGetClassicBitRateFromBtr(string btr0Hex, string btr1Hex, out ulong bps)
        {
            bps = 0;
            if (!byte.TryParse(btr0Hex, System.Globalization.NumberStyles.HexNumber, null, out byte b0))
                return false;
            if (!byte.TryParse(btr1Hex, System.Globalization.NumberStyles.HexNumber, null, out byte b1))
                return false;

            if (b0 == 0x31 && b1 == 0x1C) { bps = 10_000; return true; }
            if (b0 == 0x18 && b1 == 0x1C) { bps = 20_000; return true; }
            if (b0 == 0x09 && b1 == 0x1C) { bps = 50_000; return true; }
            if (b0 == 0x04 && b1 == 0x1C) { bps = 100_000; return true; }
            if (b0 == 0x03 && b1 == 0x1C) { bps = 125_000; return true; }
            if (b0 == 0x01 && b1 == 0x1C) { bps = 250_000; return true; }
            if (b0 == 0x00 && b1 == 0x1C) { bps = 500_000; return true; }
            if (b0 == 0x00 && b1 == 0x16) { bps = 800_000; return true; }
            if (b0 == 0x00 && b1 == 0x14) { bps = 1_000_000; return true; }
            return false;
        }

        /// <summary>
        /// All three labels stay blank unless a custom rate is selected. Both FD labels appear as
        /// soon as either the nominal or the data combo is custom, so the preset side is shown
        /// alongside the custom one.
        /// </summary>
        private void UpdateBaudSummaryLabels()
        {
            bool isClassicCustom = IsCustomBaudSelection(cbBaudRateClassic?.SelectedItem?.ToString());
            bool isFdCustom = IsCustomBaudSelection(cbNominalBaud?.SelectedItem?.ToString()) ||
                              IsCustomBaudSelection(cbDataBaud?.SelectedItem?.ToString());

            if (lblClassicCurrent != null)
                lblClassicCurrent.Text = isClassicCustom ? "Current: " + GetClassicCurrentSummaryText() : string.Empty;
            if (lblFdCurrentNominal != null)
                lblFdCurrentNominal.Text = isFdCustom ? "N: " + CompactFdSummaryText(GetNominalCurrentSummaryText()) : string.Empty;
            if (lblFdCurrentData != null)
                lblFdCurrentData.Text = isFdCustom ? "D: " + CompactFdSummaryText(GetDataCurrentSummaryText()) : string.Empty;
        }

        /// <summary>
        /// Shortens a summary for the narrow FD labels: "5.000 Mbit/s (custom)" becomes "5.000M
        /// (C)", and "500 kbit/s" becomes "500k".
        /// </summary>
        private static string CompactFdSummaryText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            bool isCustom = false;
            if (text.EndsWith(" (custom)", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - " (custom)".Length);
                isCustom = true;
            }

            text = text.Replace(" Mbit/s", "M");
            text = text.Replace(" kbit/s", "k");

            if (isCustom)
            {
                text += " (C)";
            }

            return text;
        }

        /// <summary>
        /// Preset names are returned unchanged. For User Defined, FD-capable devices use the stored
        /// nominal segment timing, which is the same timing btnStart programs for custom classical
        /// on such devices. Other devices use the BTR pair lookup.
        /// </summary>
        private string GetClassicCurrentSummaryText()
        {
            string selected = cbBaudRateClassic.SelectedItem?.ToString() ?? "-";
            if (!string.Equals(selected, UserDefinedBaudText, StringComparison.Ordinal))
                return selected;

            if (_isFdCapable && TryGetBitRateFromTiming(_customNominalPrescaler, _customNominalProp, _customNominalSeg1, _customNominalSeg2, out double bpsFd))
            {
                return FormatBitRateLabel(bpsFd) + " (custom)";
            }

            if (TryGetClassicBitRateFromBtr(_customBtr0, _customBtr1, out ulong bpsClassic))
            {
                return FormatBitRateLabel(bpsClassic) + " (custom)";
            }

            return "Custom";
        }

        private string GetNominalCurrentSummaryText()
        {
            string selected = cbNominalBaud.SelectedItem?.ToString() ?? "-";
            if (!string.Equals(selected, UserDefinedBaudText, StringComparison.Ordinal))
                return selected;

            if (TryGetBitRateFromTiming(_customNominalPrescaler, _customNominalProp, _customNominalSeg1, _customNominalSeg2, out double bps))
            {
                return FormatBitRateLabel(bps) + " (custom)";
            }

            return "Custom";
        }

        private string GetDataCurrentSummaryText()
        {
            string selected = cbDataBaud.SelectedItem?.ToString() ?? "-";
            if (!string.Equals(selected, UserDefinedBaudText, StringComparison.Ordinal))
                return selected;

            if (TryGetBitRateFromTiming(_customDataPrescaler, _customDataProp, _customDataSeg1, _customDataSeg2, out double bps))
            {
                return FormatBitRateLabel(bps) + " (custom)";
            }

            return "Custom";
        }

        /// <summary>
        /// Bit rate = 80 MHz / (prescaler × (prop + 1 + seg1 + seg2)). For example, 1 × (31 + 1 +
        /// 32 + 16) = 80 quanta gives 1,000,000 bps. A zero prescaler is rejected, and tq can only
        /// be 0 if the uint sum wraps around.
        /// </summary>
        private static bool TryGetBitRateFromTiming(uint prescaler, uint prop, uint seg1, uint seg2, out double bps)
        {
            bps = 0;
            if (prescaler == 0)
                return false;

            uint tq = prop + 1 + seg1 + seg2;
            if (tq == 0)
                return false;

            const double fixedFdControllerClockHz = 80_000_000.0;
            double denom = prescaler * (double)tq;
            if (denom <= 0)
                return false;

            bps = fixedFdControllerClockHz / denom;
            return true;
        }

        /// <summary>
        /// Any combo other than the classic or nominal one is treated as the data combo.
        /// </summary>
        private string GetLastBaudSelection(ComboBox cb)
        {
            if (cb == cbBaudRateClassic)
                return _lastClassicSelection;
            if (cb == cbNominalBaud)
                return _lastNominalSelection;
            return _lastDataSelection;
        }

        /// <summary>
        /// Blank text and User Defined are never stored, so the cancel fallback is always a preset
        /// name.
        /// </summary>
        private void UpdateLastBaudSelection(ComboBox cb, string selection)
        {
            if (string.IsNullOrWhiteSpace(selection) || string.Equals(selection, UserDefinedBaudText, StringComparison.Ordinal))
                return;

            if (cb == cbBaudRateClassic)
                _lastClassicSelection = selection;
            else if (cb == cbNominalBaud)
                _lastNominalSelection = selection;
            else if (cb == cbDataBaud)
                _lastDataSelection = selection;
        }

        private static bool IsCustomBaudSelection(string? selection)
        {
            if (string.IsNullOrWhiteSpace(selection))
                return false;

            return string.Equals(selection, UserDefinedBaudText, StringComparison.Ordinal) ||
                   selection.StartsWith(CustomBaudLabelPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Classic mode checks only the classic combo. FD mode opens the timing guide if either the
        /// nominal or the data selection is custom.
        /// </summary>
        private bool ShouldOpenBitTimingGuide()
        {
            if (rbClassic.Checked)
                return IsCustomBaudSelection(cbBaudRateClassic?.SelectedItem?.ToString());

            return IsCustomBaudSelection(cbNominalBaud?.SelectedItem?.ToString())
                || IsCustomBaudSelection(cbDataBaud?.SelectedItem?.ToString());
        }

        /// <summary>
        /// Search order: the named file, then a topic inside bratavan.chm (opening the whole CHM if
        /// the topic launch fails), then the install folder itself.
        /// </summary>
        private bool TryOpenHelpFile(string fileName)
        {
            // First pass: the named .htm at each candidate path, opened with the first one that
            // exists.
            foreach (string candidate in BuildHelpCandidates(fileName))
            {
                if (File.Exists(candidate))
                {
                    System.Diagnostics.Process.Start(candidate);
                    return true;
                }
            }

            // Second pass: the first CHM found. Its topic is tried through hh.exe, and if that
            // launch throws, the whole CHM is opened instead.
            foreach (string chmCandidate in BuildHelpCandidates(HelpChmFileName))
            {
                if (File.Exists(chmCandidate))
                {
                    if (TryOpenChmTopic(chmCandidate, fileName))
                        return true;

                    System.Diagnostics.Process.Start(chmCandidate);
                    return true;
                }
            }

            if (Directory.Exists(InstalledDocRoot))
            {
                System.Diagnostics.Process.Start(InstalledDocRoot);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Candidate order is the install folder, its bratavan subfolder, the application folder
        /// and its help subfolder, then help and source\help under up to ten parent folders.
        /// Duplicates are dropped case-insensitively. Because BaseDirectory normally ends with a
        /// separator, the first "parent" is the base folder itself, and the duplicate it produces
        /// is removed here.
        /// </summary>
        private static string[] BuildHelpCandidates(string fileName)
        {
            var candidates = new System.Collections.Generic.List<string>();

            void AddCandidate(string? path)
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;

                for (int i = 0; i < candidates.Count; i++)
                {
                    if (string.Equals(candidates[i], path, StringComparison.OrdinalIgnoreCase))
                        return;
                }

                candidates.Add(path);
            }

            AddCandidate(Path.Combine(InstalledDocRoot, fileName));
            AddCandidate(Path.Combine(InstalledDocRoot, "bratavan", fileName));

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            AddCandidate(Path.Combine(baseDir, fileName));
            AddCandidate(Path.Combine(baseDir, "help", fileName));

            string currentDir = baseDir;
            // The walk stops early at the root, where GetDirectoryName returns null or the same
            // path.
            for (int i = 0; i < 10; i++)
            {
                string? parent = Path.GetDirectoryName(currentDir);
                if (string.IsNullOrWhiteSpace(parent) || string.Equals(parent, currentDir, StringComparison.OrdinalIgnoreCase))
                    break;

                AddCandidate(Path.Combine(parent, "help", fileName));
                AddCandidate(Path.Combine(parent, "source", "help", fileName));
                currentDir = parent;
            }

            return candidates.ToArray();
        }

        private static bool TryOpenChmTopic(string chmPath, string topicFileName)
        {
            try
            {
                string normalizedPath = chmPath.Replace('\\', '/');
                string url = "mk:@MSITStore:" + normalizedPath + "::/" + topicFileName;
                var startInfo = new System.Diagnostics.ProcessStartInfo("hh.exe", "\"" + url + "\"")
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(startInfo);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the length list as 0–8 for classical frames, or as the 16 FD lengths. It then
        /// selects "8", which both lists contain. Rebuilding replaces any previous choice, so each
        /// call resets the length to 8.
        /// </summary>
        private void PopulateTxLength(bool isFd)
        {
            cbTxLength.Items.Clear();
            if (isFd)
            {
                // CAN-FD dlc mapping (0-15): 0,1,2,3,4,5,6,7,8,12,16,20,24,32,48,64
                int[] fdLengths = new int[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64 };
                foreach (int len in fdLengths)
                {
                    cbTxLength.Items.Add(len.ToString());
                }
            }
            else
            {
                for (int i = 0; i <= 8; i++)
                {
                    cbTxLength.Items.Add(i.ToString());
                }
            }
            
            // Set default selection
            if (cbTxLength.Items.Contains("8"))
                cbTxLength.SelectedItem = "8";
            else if (cbTxLength.Items.Count > 0)
                cbTxLength.SelectedIndex = 0;
        }

        /// <summary>
        /// The ID limit is applied before the new default is written, so the text box already has
        /// the right MaxLength. Writing Text raises TxtTxId_TextChanged, which normalises the ID
        /// again against the new limit.
        /// </summary>
        private void chkExtended_CheckedChanged(object? sender, EventArgs e)
        {
            UpdateTxIdLimit();

            if (chkExtended.Checked)
            {
                txtTxId.Text = "1FFFFFFF";
            }
            else
            {
                txtTxId.Text = "7FF";
            }
        }

        /// <summary>
        /// Both filter bounds are limited to 8 hex digits and clipped to the 29-bit maximum
        /// 1FFFFFFF.
        /// </summary>
        private void FilterHex_TextChanged(object? sender, EventArgs e)
        {
            if (_isUpdatingHexInput)
                return;

            TextBox? textBox = sender as TextBox;
            if (textBox == null)
                return;

            NormalizeHexText(textBox, 8, 0x1FFFFFFFu);
        }

        private void TxtTxId_TextChanged(object? sender, EventArgs e)
        {
            UpdateTxIdLimit();
        }

        /// <summary>
        /// Standard IDs allow 3 hex digits up to 7FF, and extended IDs allow 8 digits up to
        /// 1FFFFFFF. MaxLength limits only typing, so the current text is normalised as well.
        /// </summary>
        private void UpdateTxIdLimit()
        {
            bool ext = chkExtended.Checked;
            int newMaxLength = ext ? 8 : 3;
            uint newMax = ext ? 0x1FFFFFFFu : 0x7FFu;

            txtTxId.MaxLength = newMaxLength;
            NormalizeHexText(txtTxId, newMaxLength, newMax);
        }

        /// <summary>
        /// Keeps only hex digits (upper-cased), cuts the text to maxDigits, and clamps any value
        /// above maxValue to maxValue. For example, with 3 digits and 0x7FF, "1g2z3" becomes "123"
        /// and "FFF" becomes "7FF". The text is rewritten only if it changed, with the caret moved
        /// to the end.
        /// </summary>
        private void NormalizeHexText(TextBox textBox, int maxDigits, uint maxValue)
        {
            if (_isUpdatingHexInput || textBox == null)
                return;

            _isUpdatingHexInput = true;
            try
            {
                string raw = textBox.Text.Trim();
                var chars = new char[raw.Length];
                int count = 0;

                foreach (char c in raw)
                {
                    if (Uri.IsHexDigit(c))
                        chars[count++] = char.ToUpperInvariant(c);
                }

                string normalized = new string(chars, 0, count);

                if (maxDigits > 0 && normalized.Length > maxDigits)
                    normalized = normalized.Substring(0, maxDigits);

                if (normalized.Length > 0 &&
                    uint.TryParse(normalized, System.Globalization.NumberStyles.HexNumber, null, out uint value) &&
                    value > maxValue)
                {
                    normalized = maxValue.ToString("X");
                }

                if (textBox.Text != normalized)
                {
                    textBox.Text = normalized;
                    textBox.SelectionStart = textBox.Text.Length;
                }
            }
            finally
            {
                _isUpdatingHexInput = false;
            }
        }

        /// <summary>
        /// Both radios raise CheckedChanged on every switch. The branch reads rbClassic.Checked
        /// rather than the sender, so each call lands on the same state. The steps after the branch
        /// rebuild the length list and refresh the help button, data boxes, TX options and
        /// summaries for that mode.
        /// </summary>
        private void Mode_CheckedChanged(object? sender, EventArgs e)
        {
            if (rbClassic.Checked)
            {
                _isFd = false;
                panelClassicSetup.Visible = true;
                panelFdSetup.Visible = false;
                
                grpTxFrameOptions.Visible = true;
                grpTxFdOptions.Visible = false; // Hide FD Tx options
                chkExtended.Enabled = true;
                chkRemote.Enabled = true;
                
                SetStatus("Select Classical mode");
            }
            else
            {
                _isFd = true;
                panelClassicSetup.Visible = false;
                panelFdSetup.Visible = true;
                
                grpTxFrameOptions.Visible = true;
                grpTxFdOptions.Visible = true;
                
                chkExtended.Enabled = true;
                SetStatus("Select CAN FD mode");
            }
            
            PopulateTxLength(_isFd);
            UpdateBitRateHelpButtonPosition();
            UpdateDataInputState();
            UpdateTxOptionState();
            UpdateBaudSummaryLabels();
        }

        

        private void chkRemote_CheckedChanged(object? sender, EventArgs e)
        {
            UpdateDataInputState();
        }

        /// <summary>
        /// Remote Request counts only when the frame is not an FD frame. A data box is enabled when
        /// it is not an RTR frame and its index is below the selected length. For example, length 3
        /// enables boxes 0–2, and FD lengths above 8 enable all eight; the rest of the payload is
        /// edited through btnEditData.
        /// </summary>
        private void UpdateDataInputState()
        {
            bool fd = rbFd.Checked;
            bool txFdFrame = fd && chkTxFdFrame.Checked;
            bool rtr = chkRemote.Checked && !txFdFrame;

            // Toggle Edit Button visibility - hide it completely in Classical mode
            btnEditData.Visible = fd;
            
            // Toggle Individual textboxes based on Length & RTR
            int len = 0;
            if (cbTxLength.SelectedItem != null)
                int.TryParse(cbTxLength.SelectedItem.ToString(), out len);

            for (int i = 0; i < 8; i++)
            {
                bool active = !rtr && i < len;
                txtDataBytes[i].Enabled = active;
                
                if (!active)
                {
                    txtDataBytes[i].BackColor = SystemColors.Control;
                }
                else
                {
                    txtDataBytes[i].BackColor = SystemColors.Window;
                }
            }
        }

        /// <summary>
        /// BRS is available only for FD frames in FD mode, Remote Request only for non-FD frames,
        /// and Self Reception only for devices that support it. Each disabled option is also
        /// unchecked, so btnSend cannot pick up a stale flag. Rebuilding the length list here
        /// resets the length to 8.
        /// </summary>
        private void UpdateTxOptionState()
        {
            bool fd = rbFd.Checked;
            bool txFdFrame = fd && chkTxFdFrame.Checked;

            // BRS allowed only for FD Frames in FD Mode
            chkTxBRS.Enabled = txFdFrame;
            if (!chkTxBRS.Enabled) chkTxBRS.Checked = false;

            // RTR allowed for Classical or Standard Frame (not FD)
            bool rtrSupported = !txFdFrame; 
            chkRemote.Enabled = rtrSupported;
            if (!rtrSupported) chkRemote.Checked = false;

            chkSelfReception.Enabled = _isSrrCapable;
            if (!_isSrrCapable) chkSelfReception.Checked = false;

            // Update Length List dynamically
            if (_isFd)
            {
                PopulateTxLength(chkTxFdFrame.Checked);
            }
            else
            {
                PopulateTxLength(false);
            }

            UpdateDataInputState();
        }

        /// <summary>
        /// A device is treated as having no Self Reception when its driver or product name contains
        /// the marker string, compared case-insensitively; null names count as empty.
        /// </summary>
        private bool IsSrrSupported(LORVOVIK.CNIO_DEV_INFO dev)
        {
            string driver = dev.DriverName ?? string.Empty;
            string product = dev.ProductName ?? string.Empty;

            // mxsport2 products do not support SRR.
            if (driver.IndexOf("mxsport2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                product.IndexOf("mxsport2", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            return true;
        }

        /// <summary>
        /// Opens the selected board's controller under the I/O lock. It then probes FD support by
        /// asking for the FD ISO mode: success marks the device FD-capable, and failure forces
        /// classic mode. On success the UI moves to the opened state. A failed open leaves _hPort
        /// at zero and reports it in the status bar.
        /// </summary>
        private void btnOpen_Click(object? sender, EventArgs e)
        {
            try
            {
                // Determine actual board/port
                uint boardNo = 0;
                uint nodeId = 0;
                _isSrrCapable = true;
                
                if (cbDevice.SelectedIndex >= 0 && _devices != null && cbDevice.SelectedIndex < _devices.Length)
                {
                    var d = _devices[cbDevice.SelectedIndex];
                    nodeId = d.CNIOID;
                    boardNo = (uint)cbDevice.SelectedIndex;
                    _isSrrCapable = IsSrrSupported(d);
                }
                
                int portNo = 0;
                if (cbController.SelectedItem != null)
                {
                    string cStr = cbController.SelectedItem.ToString()!;
                    // "Controller " is 11 characters, so "Controller 2" parses to port 2.
                    // Unparsable text leaves the port at 0.
                    if (cStr.StartsWith("Controller "))
                        int.TryParse(cStr.Substring(11), out portNo);
                }

                int status = 1;
                byte connMode = 0;
                lock (_portIoLock)
                {
                    _hPort = LORVOVIK.BrataVanAPI.cnio_open(nodeId, portNo);
                    if (_hPort != LORVOVIK.Constants.CNIO_INVALID_HANDLE_VALUE)
                    {
                        status = LORVOVIK.BrataVanAPI.cnio_get_fd_iso_mode(_hPort, out connMode);
                    }
                }

                if (_hPort == LORVOVIK.Constants.CNIO_INVALID_HANDLE_VALUE)
                {
                    _hPort = IntPtr.Zero;
                    SetStatus("Failed to open port (Device in use?).");
                }
                else
                {
                    if (status == 1)
                    {
                        _isFdCapable = true;
                        SetStatus($"Opened Board {boardNo} Port {portNo}. Device is CAN FD Capable.");
                    }
                    else
                    {
                        _isFdCapable = false;
                        // Switching the radio to classic runs Mode_CheckedChanged, so the FD panel
                        // is hidden before SetUiState disables the FD radio.
                        if (rbFd.Checked)
                        {
                            rbClassic.Checked = true;
                        }

                        SetStatus($"Opened Board {boardNo} Port {portNo}. Device is Classical CAN only.");
                    }
                    
                    UpdateDataInputState();
                    SetUiState(1);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening port: " + ex.Message);
            }
        }

        private void btnClose_Click(object? sender, EventArgs e)
        {
            StopStatusPolling();
            // Polling is stopped before the handle is closed, and the handle is cleared under the
            // lock, so that a poll already running sees it disconnected and uses no closed handle.
            if (_hPort != IntPtr.Zero)
            {
                lock (_portIoLock)
                {
                    LORVOVIK.BrataVanAPI.cnio_stop(_hPort);
                    LORVOVIK.BrataVanAPI.cnio_close(_hPort);
                    _hPort = IntPtr.Zero;
                }
                
                SetStatus("Disconnected.");
                
                UpdateDataInputState();
                SetUiState(0);
            }
        }

        /// <summary>
        /// FD-capable devices get an exact ID range first, and an open 0–1FFFFFFF range if that is
        /// refused. Classical devices get an acceptance code and mask derived from the range, and a
        /// fully open mask if that is refused. Returns 1 on success, like the API calls.
        /// </summary>
        private int ApplyStartFilter()
        {
            if (_isFdCapable)
            {
                int fdRangeStatus = LORVOVIK.BrataVanAPI.cnio_set_filters_by_range(_hPort, _filterFromId, _filterToId);
                if (fdRangeStatus == 1)
                    return fdRangeStatus;

                // Fallback for older firmware/drivers
                return LORVOVIK.BrataVanAPI.cnio_set_filters_ex(_hPort, 0, 0x1FFFFFFFu);
            }

            BuildLegacyAccMaskFromRange(_filterFromId, _filterToId, out uint accCode, out uint accMask);
            int classicStatus = LORVOVIK.BrataVanAPI.cnio_set_filters_ex(_hPort, accCode, accMask);
            if (classicStatus == 1)
                return classicStatus;

            // Fallback: open filter when exact-range conversion is rejected.
            return LORVOVIK.BrataVanAPI.cnio_set_filters_ex(_hPort, 0u, 0xFFFFFFFFu);
        }

        /// <summary>
        /// Turns an ID range into a single code/mask pair. Bits at and below the highest bit where
        /// from and to differ become don't-care, so the accepted set can be wider than the range:
        /// 0x101–0x102 accepts 0x100–0x103. Out-of-range bounds are clipped to 29 bits and swapped
        /// if reversed.
        /// </summary>
        private void BuildLegacyAccMaskFromRange(uint rangeFrom, uint rangeTo, out uint accCode, out uint accMask)
        {
            const uint maxExtId = 0x1FFFFFFF;
            const uint maxStdId = 0x7FF;

            uint from = rangeFrom > maxExtId ? maxExtId : rangeFrom;
            uint to = rangeTo > maxExtId ? maxExtId : rangeTo;
            if (from > to)
            {
                uint tmp = from;
                from = to;
                to = tmp;
            }

            // Derive low don't-care bits from [from,to].
            bool useExtended = to > maxStdId;
            uint rangeXor = from ^ to;
            uint dontCareLowBits = 0;
            // Builds a run of ones as long as the differing bits. For 0x100 ^ 0x1FF = 0xFF the
            // loop runs 8 times, giving 0xFF, and idCode = 0x100 & ~0xFF = 0x100.
            while (rangeXor != 0)
            {
                dontCareLowBits = (dontCareLowBits << 1) | 1u;
                rangeXor >>= 1;
            }
            uint idCode = from & ~dontCareLowBits;

            // For 0–1FFFFFFF this gives code 0 and mask (0x1FFFFFFF << 3) | 7 = 0xFFFFFFFF. The
            // extended layout shifts the ID left by 3 and marks the three low flag bits as
            // don't-care.
            if (useExtended)
            {
                // Extended masks are ID(29) + tail flags.
                uint accCodeBase = (idCode << 3) & 0xFFFFFFF8;
                uint dontCareExtended = (dontCareLowBits << 3) & 0xFFFFFFF8;
                dontCareExtended |= 0x00000003;
                dontCareExtended |= 0x00000004;
                accCode = accCodeBase;
                accMask = dontCareExtended;
                return;
            }

            // Standard mask aligns ID bits to bits 31..21.
            uint accCodeBaseStd = (idCode << 21) & 0xFFE00000;
            uint dontCareStd = (dontCareLowBits << 21) & 0xFFE00000;
            dontCareStd |= 0x0000FFFF;
            dontCareStd |= 0x00100000;
            accCode = accCodeBaseStd;
            accMask = dontCareStd;
        }

        /// <summary>
        /// Initialises, filters and starts the controller, all under one hold of the I/O lock.
        /// There are three paths: FD init with ISO mode, filter and FD timing; custom classical
        /// timing sent through the FD timing call on FD-capable devices; and plain classical init
        /// from a BTR code. The first failing step reports its code and returns, and the lock
        /// statement releases the lock on that return.
        /// </summary>
        private void btnStart_Click(object? sender, EventArgs e)
        {
            if (!_isConnected) { SetStatus("Port not open. Please Open port first."); return; }

            try
            {
            PauseStatusPolling(StatusPollCommandPauseMs);
            int status = 1;
                bool useFdInit = _isFdCapable && rbFd.Checked;
                // Custom classical timing takes the segment-timing path only on FD-capable
                // devices. On other devices it goes through GetClassicBaudCode, which combines the
                // stored BTR pair.
                bool useClassicCustom = _isFdCapable && !useFdInit && IsCustomBaudSelection(cbBaudRateClassic.SelectedItem?.ToString());

                // A failed parse makes TryParse write 0, so an empty "To" field gives the range
                // 0–0.
                uint.TryParse(txtFilterFrom.Text, System.Globalization.NumberStyles.HexNumber, null, out _filterFromId);
                uint.TryParse(txtFilterTo.Text, System.Globalization.NumberStyles.HexNumber, null, out _filterToId);

                    lock (_portIoLock)
                    {
                        // Init
                        if (useFdInit)
                        {
                            status = LORVOVIK.BrataVanAPI.cnio_init_ex(_hPort, 0);
                            if (status != 1)
                            {
                                SetStatus($"Init FD failed. Error: {status}");
                                return;
                            }

                            byte fdIsoMode = rbIso.Checked ? (byte)1 : (byte)0;
                            status = LORVOVIK.BrataVanAPI.cnio_set_fd_iso_mode(_hPort, fdIsoMode);
                            if (status != 1)
                            {
                                SetStatus($"Failed to set FD ISO mode. Error: {status}");
                                return;
                            }

                            status = ApplyStartFilter();
                            if (status != 1)
                            {
                                SetStatus($"Set Filter failed. Error: {status}");
                                return;
                            }

                            // GetDataTiming throws for any data selection it has no preset for.
                            // The outer catch then reports "Start Error" in the status bar.
                            var nominal = GetNominalTiming();
                            var data = GetDataTiming();
                            status = LORVOVIK.BrataVanAPI.cnio_set_fd_bittiming(_hPort, nominal, data);
                            if (status != 1)
                            {
                                SetStatus($"Set FD Timing failed. Error: {status}");
                                return;
                            }
                        }
                        else if (useClassicCustom)
                        {
                            // Custom classical timing goes through the FD bit-timing path after re-initializing the port.
                            status = LORVOVIK.BrataVanAPI.cnio_init_ex(_hPort, 0);
                            if (status != 1)
                            {
                                SetStatus($"Init CC(custom) failed. Error: {status}");
                                return;
                            }

                            status = ApplyStartFilter();
                            if (status != 1)
                            {
                                SetStatus($"Set Filter failed. Error: {status}");
                                return;
                            }

                            var nominal = GetClassicCustomNominalTiming();
                            // The data phase gets fixed values 3/8/4 with the nominal prescaler
                            // truncated to a byte, so prescaler 1 gives 80 MHz / 16 = 5 Mbit/s.
                            var data = BuildClassicFallbackDataTiming((byte)nominal.prescaler);
                            status = LORVOVIK.BrataVanAPI.cnio_set_fd_bittiming(_hPort, nominal, data);
                            if (status != 1)
                            {
                                SetStatus($"Set CC(custom) timing failed. Error: {status}");
                                return;
                            }
                        }
                        else
                        {
                            ushort baud = GetClassicBaudCode();
                            status = LORVOVIK.BrataVanAPI.cnio_init(_hPort, 0, baud); // Non-FD init
                            if (status != 1)
                            {
                                SetStatus($"Init CC failed. Error: {status} (BaudCode: {baud:X4})");
                                return;
                            }

                            status = ApplyStartFilter();
                            if (status != 1)
                            {
                                SetStatus($"Set Filter failed. Error: {status}");
                                return;
                            }
                        }

                        status = LORVOVIK.BrataVanAPI.cnio_start(_hPort);
                        if (status != 1)
                        {
                            SetStatus($"Failed to start. Error: {status}");
                            return;
                        }
                    }

                SetStatus("CAN Controller Started.");
                SetUiState(2);
            }
            catch (Exception ex)
            {
                SetStatus("Start Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Polling is paused and then stopped before cnio_stop, so no poll competes for the lock.
        /// SetUiState(1) calls StopStatusPolling again, and that second call returns at once
        /// because the fields are already null.
        /// </summary>
        private void btnStop_Click(object? sender, EventArgs e)
        {
            if (_isConnected)
            {
                PauseStatusPolling(StatusPollCommandPauseMs);
                StopStatusPolling();
                lock (_portIoLock)
                {
                    LORVOVIK.BrataVanAPI.cnio_stop(_hPort);
                }
                SetStatus("CAN Controller Stopped.");
                SetUiState(1);
            }
        }

        private void btnVersion_Click(object? sender, EventArgs e)
        {
            MessageBox.Show($"Version: {AppVersion}", "SelleNix", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void btnFilterDefault_Click(object? sender, EventArgs e)
        {
            txtFilterFrom.Text = "00000000";
            txtFilterTo.Text = "1FFFFFFF";
            SetStatus("Filter reset to default.");
        }

        /// <summary>
        /// Chooses the timing guide or the rate table from the current selection, then tries the
        /// file, the CHM and the install folder in that order. A message box lists the expected
        /// names and path only when nothing is found.
        /// </summary>
        private void btnBitRateHelp_Click(object? sender, EventArgs e)
        {
            bool openTimingGuide = ShouldOpenBitTimingGuide();
            string helpFileName = openTimingGuide ? BitTimingGuideFileName : BaudRateTableFileName;
            string helpDocLabel = openTimingGuide ? "bit timing guide" : "baud rate table";
            bool opened = TryOpenHelpFile(helpFileName);

            if (opened)
            {
                SetStatus($"Opened {helpDocLabel}.");
                return;
            }

            MessageBox.Show(
                $"Cannot find help document.\nExpected: {helpFileName} or {HelpChmFileName}\n\nExpected path:\n{InstalledDocRoot}",
                "Bit Rate Help",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// The dialog gets the whole payload string and the selected length. With no length
        /// selected, 64 is passed. On OK the new string replaces the payload and is mirrored into
        /// the eight boxes.
        /// </summary>
        private void btnEditData_Click(object? sender, EventArgs e)
        {
            int len = 64;
            if (cbTxLength.SelectedItem != null)
                int.TryParse(cbTxLength.SelectedItem.ToString(), out len);

            using (var dlg = new EditDataForm(_txDataHex, len))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    _txDataHex = dlg.DataHex;
                    UpdateDataUI();
                }
            }
        }

        /// <summary>
        /// Writes the first eight tokens into the boxes, and "00" for any missing ones. Each write
        /// raises TextChanged and runs OnDataBoxChanged, which writes the same value back into
        /// _txDataHex.
        /// </summary>
        private void UpdateDataUI()
        {
            string[] parts = _txDataHex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < 8; i++)
            {
                if (i < parts.Length)
                    txtDataBytes[i].Text = parts[i];
                else
                    txtDataBytes[i].Text = "00";
            }
        }

        /// <summary>
        /// Replaces one token of the payload string with the box text, or "00" if empty, padding to
        /// eight tokens first. For example, "11 22" with box 0 set to AB becomes "AB 22 00 00 00 00
        /// 00 00". Tokens past the eighth are kept, and text that is not hex becomes 0 only when
        /// btnSend parses it.
        /// </summary>
        private void OnDataBoxChanged(int index)
        {
            // Update the byte at this index in _txDataHex
            string[] parts = _txDataHex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string val = txtDataBytes[index].Text.Trim();
            if (val.Length == 0) val = "00";
            
            // Ensure we have at least 8 parts to modify index
            if (parts.Length < 8)
            {
                Array.Resize(ref parts, 8);
                for (int i = 0; i < 8; i++) if (parts[i] == null) parts[i] = "00";
            }
            
            parts[index] = val;
            _txDataHex = string.Join(" ", parts);
        }

        /// <summary>
        /// Parses the ID and up to 64 payload bytes, then sends under the I/O lock with a timeout
        /// of 100. FD mode on an FD-capable device builds the extended struct with all flag bits;
        /// otherwise it builds the classical struct, clipped to 8 bytes. A result of 1 means sent,
        /// and −4 is reported as a timeout with a warning box.
        /// </summary>
        private void btnSend_Click(object? sender, EventArgs e)
        {
            if (!_isConnected) return;

            try
            {
                PauseStatusPolling(StatusPollCommandPauseMs);
                uint id = 0;
                uint.TryParse(txtTxId.Text, System.Globalization.NumberStyles.HexNumber, null, out id);

                string[] parts = _txDataHex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                byte[] data = new byte[64];
                // Each token that is not valid hex leaves its byte at 0, and bytes past the token
                // count stay 0.
                for (int i = 0; i < parts.Length && i < 64; i++)
                {
                    byte.TryParse(parts[i], System.Globalization.NumberStyles.HexNumber, null, out data[i]);
                }

                int len = 0;
                if (cbTxLength.SelectedItem != null)
                    int.TryParse(cbTxLength.SelectedItem.ToString(), out len);

                bool sendAsFd = _isFdCapable && rbFd.Checked;
                int status = 0;

                lock (_portIoLock)
                {
                    if (sendAsFd)
                    {
                        CNIO_EX_MSG fdMsg = new CNIO_EX_MSG();
                        fdMsg.ID = id;
                        fdMsg.Length = (byte)len;
                        fdMsg.Data = new byte[64];
                        Array.Copy(data, fdMsg.Data, 64);
                        fdMsg.FrameType = 0;
                        // Frame flags as the receive decoder reads them: 0x80 extended, 0x08 FD,
                        // 0x04 BRS, 0x10 self reception, 0x40 remote.
                        if (chkExtended.Checked) fdMsg.FrameType |= 0x80;
                        if (chkTxFdFrame.Checked) fdMsg.FrameType |= 0x08;
                        if (chkTxBRS.Checked) fdMsg.FrameType |= 0x04;
                        if (chkSelfReception.Checked) fdMsg.FrameType |= 0x10;
                        if (chkRemote.Checked) fdMsg.FrameType |= 0x40;

                        status = LORVOVIK.BrataVanAPI.cnio_send_message_ex(_hPort, ref fdMsg, 100);
                    }
                    else
                    {
                        CNIO_MSG msg = new CNIO_MSG();
                        msg.ID = id;
                        // The classical frame length is capped at 8, and only the first 8 payload
                        // bytes are copied.
                        msg.Length = (byte)(len > 8 ? 8 : len);
                        msg.Data = new byte[8];
                        Array.Copy(data, msg.Data, 8);
                        msg.FrameType = 0;
                        if (chkExtended.Checked) msg.FrameType |= 0x80;
                        if (chkSelfReception.Checked) msg.FrameType |= 0x10;
                        if (chkRemote.Checked) msg.FrameType |= 0x40;

                        status = LORVOVIK.BrataVanAPI.cnio_send_message(_hPort, ref msg, 100);
                    }

                    // Follow-up status read after TX on FD-capable devices.
                    if (_isFdCapable)
                    {
                        LORVOVIK.CanErrorStatus followupStatus = new LORVOVIK.CanErrorStatus();
                        LORVOVIK.BrataVanAPI.cnio_get_error_status(_hPort, ref followupStatus);
                    }
                }

                if (status == 1)
                {
                    SetStatus("Message Sent.");
                }
                else if (status == -4)
                {
                    SetStatus("Send Failed: Timeout.");
                    MessageBox.Show("Transmit message timeout!", "CAN Communicator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    SetStatus("Send Failed: Error " + status.ToString());
                }
            }
            catch (Exception ex)
            {
                SetStatus("Error sending: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the device to clear its overrun condition. On success the indicator is cleared
        /// right away instead of waiting for the next poll.
        /// </summary>
        private void btnClearOverrun_Click(object? sender, EventArgs e)
        {
            if (!_isConnected)
            {
                SetStatus("Port not open. Please Open/Start first.");
                return;
            }

            try
            {
                PauseStatusPolling(StatusPollCommandPauseMs);
                int status;
                lock (_portIoLock)
                {
                    status = LORVOVIK.BrataVanAPI.cnio_clear_data_overrun(_hPort);
                }

                if (status == 1)
                {
                    SetStatus("Clear Data Overrun done.");
                    UpdateOverrunIndicator(false);
                }
                else
                {
                    SetStatus($"Clear Data Overrun failed. Error: {status}");
                }
            }
            catch (Exception ex)
            {
                SetStatus("Clear Data Overrun error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears only the on-screen grid and does not touch the device. The pause call just delays
        /// the next poll.
        /// </summary>
        private void btnClearMessages_Click(object? sender, EventArgs e)
        {
            PauseStatusPolling(StatusPollCommandPauseMs);
            gridRx.Rows.Clear();
            SetStatus("Messages cleared.");
        }

        /// <summary>
        /// Open is enabled only for entries of the form "Board N". The placeholder "Board..."
        /// contains "..." and "No Device Found" lacks the prefix, so both keep it disabled.
        /// </summary>
        private void UpdateOpenButtonState()
        {
            if (cbDevice.SelectedIndex < 0 || cbDevice.SelectedItem == null)
            {
                btnOpen.Enabled = false;
                return;
            }

            string selectedText = cbDevice.SelectedItem.ToString()!;
            if (selectedText.StartsWith("Board ") && !selectedText.Contains("..."))
            {
                btnOpen.Enabled = true;
            }
            else
            {
                btnOpen.Enabled = false;
            }
        }

        private void btnMessageCount_Click(object? sender, EventArgs e)
        {
            SetStatus($"Message count: {gridRx.Rows.Count}");
        }

        /// <summary>
        /// Fetches one frame under the I/O lock, with a timeout of 10, using the FD struct only in
        /// FD mode on an FD-capable device. A received frame whose ID lies outside the filter range
        /// is dropped before it reaches the grid. This software check also catches IDs that the
        /// wider classical mask lets through.
        /// </summary>
        private void btnReceive_Click(object? sender, EventArgs e)
        {
            if (!_isConnected) return;
            
            try 
            {
                int status = 0;
                uint id = 0;
                byte frameType = 0;
                byte length = 0;
                byte[] data = new byte[0];

                lock (_portIoLock)
                {
                    if (_isFdCapable && rbFd.Checked)
                    {
                        CNIO_EX_MSG fdMsg = new CNIO_EX_MSG();
                        fdMsg.Data = new byte[64];
                        status = LORVOVIK.BrataVanAPI.cnio_receive_message_ex(_hPort, ref fdMsg, 10);
                        if (status == 1)
                        {
                            id = fdMsg.ID;
                            frameType = fdMsg.FrameType;
                            length = fdMsg.Length;
                            data = fdMsg.Data ?? new byte[0];
                        }
                    }
                    else
                    {
                        CNIO_MSG msg = new CNIO_MSG();
                        msg.Data = new byte[8];
                        status = LORVOVIK.BrataVanAPI.cnio_receive_message(_hPort, ref msg, 10);
                        if (status == 1)
                        {
                            id = msg.ID;
                            frameType = msg.FrameType;
                            length = msg.Length;
                            data = msg.Data ?? new byte[0];
                        }
                    }

                    // Follow-up status read after RX on FD-capable devices.
                    if (_isFdCapable)
                    {
                        LORVOVIK.CanErrorStatus followupStatus = new LORVOVIK.CanErrorStatus();
                        LORVOVIK.BrataVanAPI.cnio_get_error_status(_hPort, ref followupStatus);
                    }
                }

                if (status == 1)
                {
                    if (id < _filterFromId || id > _filterToId)
                    {
                        return;
                    }
                    
                    // Decode Flags
                    string typeStr = "STD";
                    // An error frame, bit 0x20, shows only "ERR". Otherwise tokens are appended,
                    // so frameType 0x8C shows "EXT FD BRS".
                    if ((frameType & 0x20) != 0) typeStr = "ERR";
                    else
                    {
                        if ((frameType & 0x80) != 0) typeStr = "EXT";
                        if ((frameType & 0x08) != 0) typeStr += " FD";
                        if ((frameType & 0x04) != 0) typeStr += " BRS";
                        if ((frameType & 0x02) != 0) typeStr += " ESI";
                        if ((frameType & 0x40) != 0) typeStr += " RTR";
                    }

                    // The copied bytes are clipped to the returned buffer, while the Length column
                    // still shows the raw length.
                    int len = length;
                    if (len > data.Length) len = data.Length;
                    
                    // If RTR, usually no data, but length might be set. 
                    string dataStr = "";
                    // Remote frames show no data bytes, even when the length is non-zero.
                    if ((frameType & 0x40) == 0)
                    {
                        dataStr = len > 0 ? BitConverter.ToString(data, 0, len).Replace("-", " ") : string.Empty;
                    }

                    gridRx.Rows.Add(
                        DateTime.Now.ToString("HH:mm:ss.fff"),
                        id.ToString("X"),
                        typeStr,
                        length.ToString(),
                        dataStr
                    );
                }
            }
            catch (Exception ex)
            {
                SetStatus("Receive error: " + ex.Message);
            }
        }

        /// <summary>
        /// Draws the Type column (index 2) as coloured badges, one per space-separated token, each
        /// 6 px wider than its text with a 2 px gap. The cell background is painted first without
        /// its text, and Handled stops the grid from drawing the text on top. Unknown tokens get
        /// grey badges.
        /// </summary>
        private void GridRx_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 2) // Type Column
            {
                e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
                if (e.Value is not string text || string.IsNullOrEmpty(text))
                {
                    e.Handled = true;
                    return;
                }

                // Split by space to get individual flags
                string[] flags = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                
                int x = e.CellBounds.X + 2;
                int y = e.CellBounds.Y + 2;
                int h = e.CellBounds.Height - 4;
                
                using (var sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;

                    foreach (var flag in flags)
                    {
                        Color bg = Color.Gray;
                        Color fg = Color.White;
                        
                        switch (flag.ToUpper())
                        {
                            case "FD":  bg = Color.DodgerBlue; break;
                            case "BRS": bg = Color.Orange; break;
                            case "EXT": bg = Color.SeaGreen; break;
                            case "RTR": bg = Color.Crimson; break;
                            case "ESI": bg = Color.DarkRed; break;
                            case "ERR": bg = Color.Firebrick; break;
                            case "STD": bg = Color.Gray; break;
                        }

                        SizeF textSize = e.Graphics.MeasureString(flag, e.CellStyle.Font);
                        int w = (int)textSize.Width + 6;
                        Rectangle r = new Rectangle(x, y, w, h);

                        using (var b = new SolidBrush(bg))
                        {
                            e.Graphics.FillRectangle(b, r);
                        }
                        using (var p = new Pen(bg))
                        {
                            e.Graphics.DrawRectangle(p, r);
                        }
                        using (var tb = new SolidBrush(fg))
                        {
                            e.Graphics.DrawString(flag, e.CellStyle.Font, tb, r, sf);
                        }

                        x += w + 2;
                    }
                }

                e.Handled = true;
            }
        }

        private void SetStatus(string message)
        {
            statusLabel.Text = "Status: " + message;
        }

        /// <summary>
        /// Creates the eight byte boxes 35 px apart, starting at x = 410 in the transmit group.
        /// Each lambda captures its own copy of the index, so every box updates its own payload
        /// slot.
        /// </summary>
        private void InitializeCustomControls()
        {
            for (int i = 0; i < 8; i++)
            {
                txtDataBytes[i] = new TextBox();
                txtDataBytes[i].Location = new Point(410 + (i * 35), 22);
                txtDataBytes[i].Name = $"txtDataByte{i}";
                txtDataBytes[i].Size = new Size(30, 23);
                txtDataBytes[i].TabIndex = 5 + i;
                txtDataBytes[i].TextAlign = HorizontalAlignment.Center;
                txtDataBytes[i].MaxLength = 2;
                
                int index = i;
                txtDataBytes[i].TextChanged += (s, e) => OnDataBoxChanged(index);
                
                grpTransmit.Controls.Add(txtDataBytes[i]);
            }
        }

        /// <summary>
        /// Custom selections combine the stored BTR pair as (BTR0 &lt;&lt; 8) | BTR1. The defaults
        /// "00" and "14" give 0x0014, and invalid hex makes Convert.ToByte throw into btnStart's
        /// catch. Preset names map to fixed codes, and any other text gets 0x011C, the same code as
        /// the 250 kbit/s preset.
        /// </summary>
        private ushort GetClassicBaudCode()
        {
            string selection = cbBaudRateClassic.SelectedItem?.ToString();
            if (IsCustomBaudSelection(selection))
            {
                // Classic Mode only supports Board Type 1 (BTR0, BTR1)
                byte btr0 = System.Convert.ToByte(_customBtr0, 16);
                byte btr1 = System.Convert.ToByte(_customBtr1, 16);
                return (ushort)((btr0 << 8) | btr1);
            }

            switch (selection)
            {
                case "10 kbit/s":  return 0x311C; // 49, 28
                case "20 kbit/s":  return 0x181C; // 24, 28
                case "50 kbit/s":  return 0x091C; // 9, 28
                case "100 kbit/s": return 0x041C; // 4, 28
                case "125 kbit/s": return 0x031C; // 3, 28
                case "250 kbit/s": return 0x011C; // 1, 28
                case "500 kbit/s": return 0x001C; // 0, 28
                case "800 kbit/s": return 0x0016; // 0, 22
                case "1 Mbit/s":   return 0x0014; // 0, 20
                default:           return 0x011C;
            }
        }

        /// <summary>
        /// Custom uses the stored nominal values, with the prescaler truncated to a byte. Presets
        /// all use prescaler 1; for example, 1 Mbit/s uses 31/32/16, that is 80 quanta at 80 MHz.
        /// Unknown names fall back to the 500 kbit/s values.
        /// </summary>
        private MX_CC_BITTIMING GetNominalTiming()
        {
            string selection = cbNominalBaud.SelectedItem?.ToString();
            if (IsCustomBaudSelection(selection))
            {
                return BrataVanAPI.MakeCcTiming(
                    (ushort)_customNominalProp,
                    (ushort)_customNominalSeg1,
                    (ushort)_customNominalSeg2,
                    (byte)_customNominalPrescaler);
            }

            switch (selection)
            {
                case "125 kbit/s": return BrataVanAPI.MakeCcTiming(255, 256, 128, 1);
                case "250 kbit/s": return BrataVanAPI.MakeCcTiming(127, 128,  64, 1);
                case "500 kbit/s": return BrataVanAPI.MakeCcTiming( 95,  32,  32, 1);
                case "800 kbit/s": return BrataVanAPI.MakeCcTiming( 39,  40,  20, 1);
                case "1 Mbit/s":   return BrataVanAPI.MakeCcTiming( 31,  32,  16, 1);
                default:           return BrataVanAPI.MakeCcTiming( 95,  32,  32, 1);
            }
        }

        /// <summary>
        /// Custom uses the stored data values and the TDC flag. The listed presets all enable TDC.
        /// Any other name, including a null selection, throws InvalidOperationException.
        /// </summary>
        private MX_FD_BITTIMING GetDataTiming()
        {
            string selection = cbDataBaud.SelectedItem?.ToString();
            if (IsCustomBaudSelection(selection))
            {
                return BrataVanAPI.MakeFdTiming(
                    (ushort)_customDataProp,
                    (ushort)_customDataSeg1, 
                    (ushort)_customDataSeg2,
                    (byte)_customDataPrescaler,
                    _customDataTdcEnable);
            }

            switch (selection)
            {
                case "500 kbit/s": return BrataVanAPI.MakeFdTiming(95, 32, 32, 1, true);
                case "1 Mbit/s":   return BrataVanAPI.MakeFdTiming(31, 32, 16, 1, true);
                case "2 Mbit/s":   return BrataVanAPI.MakeFdTiming(7, 24, 8, 1, true);
                case "5 Mbit/s":   return BrataVanAPI.MakeFdTiming(3, 8, 4, 1, true);
                case "8 Mbit/s":   return BrataVanAPI.MakeFdTiming(1, 6, 2, 1, true);
                default:                throw new InvalidOperationException($"Unsupported CAN FD data bitrate option: {selection ?? "<null>"}");
            }
        }

        /// <summary>
        /// Reads the stored nominal custom values regardless of which combo is selected. It is used
        /// only for custom classical timing on FD-capable devices.
        /// </summary>
        private MX_CC_BITTIMING GetClassicCustomNominalTiming()
        {
            return BrataVanAPI.MakeCcTiming(
                (ushort)_customNominalProp,
                (ushort)_customNominalSeg1,
                (ushort)_customNominalSeg2,
                (byte)_customNominalPrescaler);
        }

        /// <summary>
        /// A zero prescaler is raised to 1 so that the data-phase divisor stays valid.
        /// </summary>
        private static MX_FD_BITTIMING BuildClassicFallbackDataTiming(byte nominalPrescaler)
        {
            byte prescaler = nominalPrescaler == 0 ? (byte)1 : nominalPrescaler;
            // Keep data-phase parameters aligned with the active CC nominal prescaler.
            return BrataVanAPI.MakeFdTiming(3, 8, 4, prescaler, true);
        }

        /// <summary>
        /// Re-enumerates up to four boards each time the list opens and rebuilds it as "Board
        /// 0".."Board N-1", or a single "No Device Found" entry. The previous choice is re-selected
        /// if it still exists. Setting the selection raises SelectedIndexChanged, which refreshes
        /// the controller list and the Open button.
        /// </summary>
        private void CbDevice_DropDown(object? sender, EventArgs e)
        {
            try
            {
                string? previousSelection = cbDevice.SelectedItem as string;

                // Enumerate boards
                _devices = new LORVOVIK.CNIO_DEV_INFO[4];
                int count = LORVOVIK.BrataVanAPI.cnio_enum_devices(_devices, 4);

                // Rebuild list to only contain "Board N" entries
                cbDevice.Items.Clear();
                
                if (count > 0)
                {
                    int listCount = Math.Min(count, _devices.Length);
                    for (int i = 0; i < listCount; i++)
                    {
                        cbDevice.Items.Add($"Board {i}");
                    }
                }
                else
                {
                    cbDevice.Items.Add("No Device Found");
                }

                if (!string.IsNullOrEmpty(previousSelection) && cbDevice.Items.Contains(previousSelection))
                {
                    cbDevice.SelectedItem = previousSelection;
                }
                else if (cbDevice.Items.Count > 0)
                {
                    cbDevice.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Enumeration Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists "Controller 0".."Controller PortCount-1" for the selected board. Without a valid
        /// board it shows the disabled placeholder. The Open button is refreshed only when a board
        /// entry was found.
        /// </summary>
        private void UpdatePortList()
        {
            // Populate cbController
            cbController.Items.Clear();
            
            if (cbDevice.SelectedIndex < 0 || _devices == null || cbDevice.SelectedIndex >= _devices.Length)
            {
                cbController.Items.Add("Select a Device...");
                cbController.SelectedIndex = 0;
                cbController.Enabled = false;
                return;
            }

            // Get Selected Device
            int selectedDevIndex = cbDevice.SelectedIndex;
            if (selectedDevIndex >= 0 && selectedDevIndex < _devices.Length)
            {
                var dev = _devices[selectedDevIndex];
                // Add Controller 0..N based on PortCount
                for (int p = 0; p < dev.PortCount; p++)
                {
                    cbController.Items.Add($"Controller {p}");
                }

                if (cbController.Items.Count > 0)
                {
                    cbController.SelectedIndex = 0;
                    cbController.Enabled = true;
                }
            }
            
            UpdateOpenButtonState();
        }

        /// <summary>
        /// Orders the bounds and returns the lower bound as code and the XOR of the bounds as mask:
        /// 0x100–0x1FF gives code 0x100 and mask 0xFF.
        /// </summary>
        private void CalculateAccMask(uint from, uint to, out uint code, out uint mask)
        {
            if (from > to)
            {
                uint tmp = from;
                from = to;
                to = tmp;
            }

            uint range = from ^ to;
            mask = range;
            code = from;
        }


        /// <summary>
        /// Always ends by starting or stopping the poll loop and refreshing summaries. The
        /// controller combo is enabled only while disconnected and when it holds real controller
        /// entries rather than the placeholder. The overrun button starts disabled in every state,
        /// and a later poll can enable it.
        /// </summary>
        private void SetUiState(int state)
        {
            // State 0: Disconnected
            // State 1: Connected (Port Opened, Not Started)
            // State 2: Started

            bool isDiscon = (state == 0);
            bool isConnected = (state == 1);
            bool isStarted = (state == 2);

            cbDevice.Enabled = isDiscon;
            cbController.Enabled = isDiscon && (cbController.Items.Count > 0 && cbController.Items[0].ToString() != "Select a Device...");
            btnOpen.Enabled = isDiscon;
            btnClose.Enabled = !isDiscon;

            lblMode.Enabled = isConnected;
            rbClassic.Enabled = isConnected;
            rbFd.Enabled = isConnected && _isFdCapable; // Disable FD if not capable
            panelClassicSetup.Enabled = isConnected;
            panelFdSetup.Enabled = isConnected;
            lblFilterFrom.Enabled = isConnected;
            txtFilterFrom.Enabled = isConnected;
            lblFilterTo.Enabled = isConnected;
            txtFilterTo.Enabled = isConnected;
            btnFilterDefault.Enabled = isConnected;
            btnStart.Enabled = isConnected;

            btnStop.Enabled = isStarted;
            grpTransmit.Enabled = isStarted;
            grpReceive.Enabled = isStarted;
            UpdateDataInputState();
            
            grpTxFdOptions.Enabled = rbFd.Checked;
            UpdateTxOptionState();
            
            btnSend.Enabled = isStarted;
            btnReceive.Enabled = isStarted;
            btnClearOverrun.Enabled = false;
            UpdateStatusPolling(state);
            UpdateBaudSummaryLabels();
        }

        /// <summary>
        /// Only the started state runs the poll loop. The other states stop it and show a fixed
        /// Disconnected or Stopped label with no overrun, so stale poll results do not remain on
        /// screen.
        /// </summary>
        private void UpdateStatusPolling(int state)
        {
            if (state == 2)
            {
                StartStatusPolling();
            }
            else
            {
                StopStatusPolling();
                UpdateNodeStateText(state == 0 ? "State: Disconnected" : "State: Stopped", Color.DimGray);
                UpdateOverrunIndicator(false);
            }
        }

        /// <summary>
        /// Cancels the poll loop before the form closes, so the loop stops polling during shutdown.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            StopStatusPolling();
            base.OnFormClosing(e);
        }

    }
}
