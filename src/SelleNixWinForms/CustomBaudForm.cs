/*
 * Provides a modal dialog for entering a custom CAN bit rate, either as raw BTR0/BTR1 hex for
 * classic boards or as prop, seg1, seg2 and prescaler time quanta for FD-capable boards. The
 * constructor stores the initial values, builds the panels and runs Recalculate once so the
 * calculated labels start filled. In FD mode each edit fires Recalculate, which calls ClampInputs
 * to parse, bound and write back the values before it shows SJW, bit length, TQ time, bit rate and
 * the sample point or TDC offset. The OK handler repeats the clamp and copies the results into the
 * public properties the caller reads after the dialog closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SelleNixWinForms
{
    public class CustomBaudForm : Form
    {
        // Panels for conditional visibility
        private Panel panelType1;
        private Panel panelType2;

        // ---- Type 1 Controls (BTR registers) ----
        private TextBox txtBtr0;
        private TextBox txtBtr1;

        public int BoardType { get; set; } = 1; // 1: CC, 2: CC-FD

        // ---- Type 2 Controls (FD timing) ----
        private TextBox txtPrescaler;
        private TextBox txtPropSeg;
        private TextBox txtSeg1;
        private TextBox txtSeg2; // Acts as SJW/Phase Seg 2
        private CheckBox chkTdcEnable;

        // Labels for dynamic text
        private Label lblPrescaler;
        private Label lblPropSeg;
        private Label lblSeg1;
        private Label lblSeg2;
        
        // Calculation labels
        private Label lblCalcSjw;
        private Label lblCalcCanBit;
        private Label lblCalcTqTime;
        private Label lblCalcBitRate;
        private Label lblCalcSamplePoint;
        private Label lblCalcTdcOffset;

        // Label for Nominal Bit Rate Prescaler (read-only)
        private Label lblNominalPrescaler;

        /// <summary>
        /// These are the limits ClampInputs applies: the prescaler stays in 1..32, prop plus seg1
        /// is at most 512 for the nominal rate or 256 for the data rate, and seg2 stays in 1..128.
        /// </summary>
        private const uint MaxPrescaler = 32;
        private const uint MaxNominalSeg1 = 512;
        private const uint MaxDataSeg1 = 256;
        private const uint MaxSeg2 = 128;
        /// <summary>
        /// The TQ time and the bit rate are both derived from this fixed 80 MHz clock.
        /// </summary>
        private const ulong CanClockHz = 80_000_000UL;

        /// <summary>
        /// Set while ClampInputs writes corrected values back into the text boxes; those writes
        /// fire TextChanged and re-enter Recalculate, and the flag keeps the nested pass from
        /// writing again.
        /// </summary>
        private bool _clampActive;

        private Button btnOk;
        private Button btnCancel;
        private Button btnGuide;
        private const string BitTimingGuideFileName = "bit_timing_guide.htm";
        /// <summary>BrataVan API manual; prefer compiled HTML Help when available.</summary>
        private const string HelpChmFileName = "bratavan.chm";
        private static readonly string InstalledDocRoot = @"C:\Program Files\Selmeria\CAN\doc";

        // The captured BTR values
        public string Btr0Hex { get; private set; } = "00";
        public string Btr1Hex { get; private set; } = "14";

        // Properties
        public uint Prescaler { get; private set; } = 1;
        public uint PropSeg { get; private set; } = 31;
        public uint Seg1 { get; private set; } = 32;
        public uint Seg2 { get; private set; } = 16;
        public uint Sjw { get; private set; } = 1;

        // Computed bit rate (bps) when OK; 0 for BTR register mode.
        public ulong ComputedBitRateBps { get; private set; }

        // Transmitter delay compensation for the data phase; only shown for the data bit rate.
        public bool TdcEnable { get; private set; } = false;

        /// <summary>
        /// In data-rate mode this value replaces the editable prescaler, so the data phase uses the
        /// nominal prescaler; ClampInputs stores its clamped value back here.
        /// </summary>
        private uint _nominalPrescalerForData = 1;

        public CustomBaudForm(
            bool isFdCapable,
            bool isDataBaud = false,
            uint nominalPrescaler = 1,
            string initialBtr0Hex = "00",
            string initialBtr1Hex = "14",
            uint initialPropSeg = 31,
            uint initialSeg1 = 32,
            uint initialSeg2 = 16,
            uint initialPrescaler = 1,
            bool initialTdcEnable = false)
        {
            // The properties are set before InitializeComponent because the text boxes and the
            // checkbox take their starting values from them.
            _nominalPrescalerForData = nominalPrescaler;
            Btr0Hex = initialBtr0Hex;
            Btr1Hex = initialBtr1Hex;
            PropSeg = initialPropSeg;
            Seg1 = initialSeg1;
            Seg2 = initialSeg2;
            Prescaler = initialPrescaler;
            TdcEnable = initialTdcEnable;

            // Window Setup
            Text = isDataBaud ? "Custom Data Bit Rate" : "Custom Nominal Bit Rate";
            Size = new Size(350, 450);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            InitializeComponent(isFdCapable, isDataBaud);
            // Must follow InitializeComponent, since Recalculate writes to the calculation labels
            // created there.
            Recalculate();
        }

        /// <summary>
        /// Builds both panels but shows only one. In data-rate mode the prescaler is a read-only
        /// label and a TDC checkbox is added, and later methods check whether txtPrescaler is null
        /// to tell which mode is active.
        /// </summary>
        private void InitializeComponent(bool isFdCapable, bool isDataBaud)
        {
            // 1 = CC, 2 = CC-FD.
            BoardType = isFdCapable ? 2 : 1;

            // ==========================================
            // Panel for Type 1 - BTR0/BTR1
            // ==========================================
            panelType1 = new Panel
            {
                Location = new Point(10, 10),
                Size = new Size(310, 150),
                BorderStyle = BorderStyle.None,
                Visible = !isFdCapable 
            };

            Label lblBtr0 = new Label { Text = "BTR0 (Hex):", Location = new Point(10, 20), AutoSize = true };
            txtBtr0 = new TextBox { Location = new Point(100, 17), Width = 60, Text = Btr0Hex, MaxLength = 2 };
            
            Label lblBtr1 = new Label { Text = "BTR1 (Hex):", Location = new Point(10, 50), AutoSize = true };
            txtBtr1 = new TextBox { Location = new Point(100, 47), Width = 60, Text = Btr1Hex, MaxLength = 2 };

            panelType1.Controls.AddRange(new Control[] { lblBtr0, txtBtr0, lblBtr1, txtBtr1 });

            // ==========================================
            // Panel for Type 2 (FD) - Timing Params
            // ==========================================
            panelType2 = new Panel
            {
                Location = new Point(10, 10),
                Size = new Size(310, 200),
                BorderStyle = BorderStyle.None,
                Visible = isFdCapable
            };

            int y = 10;
            int dy = 30;

            // Prop + Seg1 is bounded by 512 (nominal) or 256 (data).
            uint propSegMax = isDataBaud ? MaxDataSeg1 : MaxNominalSeg1;

            lblPropSeg = new Label { Text = "Prop Seg (TQ):", Location = new Point(10, y + 3), AutoSize = true };
            txtPropSeg = new TextBox { Location = new Point(100, y), Width = 60, Text = PropSeg.ToString() };
            txtPropSeg.TextChanged += (s, e) => Recalculate();
            y += dy;

            lblSeg1 = new Label { Text = "Seg 1 (TQ):", Location = new Point(10, y + 3), AutoSize = true };
            txtSeg1 = new TextBox { Location = new Point(100, y), Width = 60, Text = Seg1.ToString() };
            Label lblSeg1Warn = new Label { Text = $"Max (Prop+Seg1): {propSegMax}", Location = new Point(170, y + 3), AutoSize = true, ForeColor = System.Drawing.Color.DimGray };
            txtSeg1.TextChanged += (s, e) => Recalculate();
            y += dy;

            lblSeg2 = new Label { Text = "Seg 2 (TQ):", Location = new Point(10, y + 3), AutoSize = true };
            txtSeg2 = new TextBox { Location = new Point(100, y), Width = 60, Text = Seg2.ToString() };
            Label lblSeg2Warn = new Label { Text = $"Max: {MaxSeg2}", Location = new Point(170, y + 3), AutoSize = true, ForeColor = System.Drawing.Color.DimGray };
            txtSeg2.TextChanged += (s, e) => Recalculate();
            y += dy;

            if (isDataBaud)
            {
                chkTdcEnable = new CheckBox
                {
                    Text = "TDC Enable",
                    Location = new Point(10, y),
                    AutoSize = true,
                    Checked = this.TdcEnable
                };
                chkTdcEnable.CheckedChanged += (s, e) => Recalculate();
                y += dy;

                lblPrescaler = new Label { Text = "Prescaler (TQ):", Location = new Point(10, y + 3), AutoSize = true };
                lblNominalPrescaler = new Label { Text = _nominalPrescalerForData.ToString(), Location = new Point(100, y + 3), AutoSize = true };
                Label lblPsMax = new Label { Text = $"Max: {MaxPrescaler}", Location = new Point(170, y + 3), AutoSize = true, ForeColor = System.Drawing.Color.DimGray };
                y += dy;

                panelType2.Controls.AddRange(new Control[] { 
                    lblPropSeg, txtPropSeg, lblSeg1, txtSeg1, lblSeg1Warn, lblSeg2, txtSeg2, lblSeg2Warn, chkTdcEnable, lblPrescaler, lblNominalPrescaler, lblPsMax
                });
            }
            else
            {
                lblPrescaler = new Label { Text = "Prescaler (TQ):", Location = new Point(10, y + 3), AutoSize = true };
                txtPrescaler = new TextBox { Location = new Point(100, y), Width = 60, Text = Prescaler.ToString() };
                Label lblPsMax = new Label { Text = $"Max: {MaxPrescaler}", Location = new Point(170, y + 3), AutoSize = true, ForeColor = System.Drawing.Color.DimGray };
                txtPrescaler.TextChanged += (s, e) => Recalculate();
                y += dy;

                panelType2.Controls.AddRange(new Control[] { 
                    lblPropSeg, txtPropSeg, lblSeg1, txtSeg1, lblSeg1Warn, lblSeg2, txtSeg2, lblSeg2Warn, lblPrescaler, txtPrescaler, lblPsMax
                });
            }

            y += 10;

            // Calculated Values Group
            GroupBox grpCalc = new GroupBox
            {
                Text = "Calculated Values",
                Location = new Point(10, y),
                Size = new Size(310, 170)
            };
            
            int gy = 20;
            lblCalcSjw = new Label { Location = new Point(10, gy), AutoSize = true }; gy += 25;
            lblCalcCanBit = new Label { Location = new Point(10, gy), AutoSize = true }; gy += 25;
            lblCalcTqTime = new Label { Location = new Point(10, gy), AutoSize = true }; gy += 25;
            lblCalcBitRate = new Label { Location = new Point(10, gy), AutoSize = true }; gy += 25;
            
            if (isDataBaud)
            {
                lblCalcTdcOffset = new Label { Location = new Point(10, gy), AutoSize = true };
                gy += 25;

                grpCalc.Controls.AddRange(new Control[] { lblCalcSjw, lblCalcCanBit, lblCalcTqTime, lblCalcBitRate, lblCalcTdcOffset });
            }
            else
            {
                lblCalcSamplePoint = new Label { Location = new Point(10, gy), AutoSize = true }; gy += 25;

                grpCalc.Controls.AddRange(new Control[] { lblCalcSjw, lblCalcCanBit, lblCalcTqTime, lblCalcBitRate, lblCalcSamplePoint });
            }
            
            panelType2.Controls.Add(grpCalc);
            panelType2.Size = new Size(310, y + 180); // Set explicit panel size

            // ==========================================
            // OK / Cancel Buttons
            // ==========================================
            int btnY = isDataBaud ? 374 : 366;

            btnGuide = new Button
            {
                Text = "Bit Timing Guide",
                Location = new Point(20, btnY),
                Size = new Size(95, 30)
            };
            btnGuide.Click += BtnGuide_Click;

            btnOk = new Button
            {
                Text = "OK",
                Location = new Point(125, btnY),
                Size = new Size(95, 30),
                DialogResult = DialogResult.OK
            };
            btnOk.Click += BtnOk_Click; // Capture values

            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(230, btnY),
                Size = new Size(95, 30),
                DialogResult = DialogResult.Cancel
            };
            

            Controls.Add(panelType1);
            Controls.Add(panelType2);
            Controls.Add(btnGuide);
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
        }

        /// <summary>
        /// The OK button's DialogResult closes the dialog after this handler returns, so the
        /// properties set here are what the caller sees. Classic boards keep the hex text as typed.
        /// FD boards get the clamped values: prop 31, seg1 32, seg2 16 and prescaler 1 give 80 TQ,
        /// and 80 MHz / 1 / 80 = 1,000,000 bps.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            // Read values back from UI into public properties
            if (BoardType == 1)
            {
                Btr0Hex = txtBtr0.Text;
                Btr1Hex = txtBtr1.Text;
                ComputedBitRateBps = 0;
            }
            else
            {
                ClampInputs(out uint p, out uint s1, out uint s2, out uint ps);
                // The extra 1 is the one-TQ sync segment at the start of every bit.
                uint totalTq = p + 1 + s1 + s2;
                double totalHz = (double)CanClockHz / ps;
                double bitRateHz = totalHz / totalTq;

                PropSeg = p;
                Seg1 = s1;
                Seg2 = s2;
                ComputedBitRateBps = (ulong)Math.Round(bitRateHz, MidpointRounding.AwayFromZero);
                Sjw = Seg2; // Standard soft SJW

                if (txtPrescaler != null)
                {
                    Prescaler = ps;
                }
                else
                {
                    Prescaler = ps;
                    if (chkTdcEnable != null)
                    {
                        TdcEnable = chkTdcEnable.Checked;
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is computed in BTR mode, where the timing panel is hidden.
        /// </summary>
        private void Recalculate()
        {
            if (BoardType == 1) return;

            ClampInputs(out uint p, out uint s1, out uint s2, out uint ps);

            // SJW is read-only computed value
            uint calcSjw = s2;

            uint totalTq = p + 1 + s1 + s2;
            if (totalTq == 0) totalTq = 1; // avoid div by zero

            // With the defaults the TQ time is 1 * 1e9 / 80,000,000 = 12.5 ns.
            double totalHz = (double)CanClockHz / ps;
            double bitRateHz = totalHz / totalTq;
            double tqNs = ps * 1e9 / CanClockHz;

            lblCalcSjw.Text = $"SJW: {calcSjw} TQ";
            lblCalcCanBit.Text = $"CAN Bit: {totalTq} TQ";
            lblCalcTqTime.Text = $"TQ Time: {tqNs:0.###} ns";
            lblCalcBitRate.Text = $"Bit Rate: {bitRateHz:N3} bps";
            lblCalcBitRate.ForeColor = System.Drawing.SystemColors.ControlText;

            if (txtPrescaler != null)
            {
                // Sample Point = (Sync + Prop + Seg1) / total TQ
                double samplePoint = (double)(1 + p + s1) / totalTq * 100.0;
                // With the defaults this shows (1 + 31 + 32) / 80 = 80.00%.
                lblCalcSamplePoint.Text = $"Sample Point: {samplePoint:F2}%";
            }
            else
            {
                uint tdcOffset = 0;
                if (chkTdcEnable != null && chkTdcEnable.Checked)
                {
                    // The sample point position in TQ times the clock cycles per TQ, plus one. For
                    // example, prop 5, seg1 6 and prescaler 1 give 12 * 1 + 1 = 13. The offset
                    // stays 0 while TDC is unchecked.
                    tdcOffset = (uint)((1 + p + s1) * ps + 1);
                }
                lblCalcTdcOffset.Text = $"TDC Offset: {tdcOffset}";
            }

            
        }


        /// <summary>
        /// Exceptions raised while launching a viewer are shown in an error box. A plain false from
        /// TryOpenGuide means nothing was found, and the expected folder is shown instead.
        /// </summary>
        private void BtnGuide_Click(object sender, EventArgs e)
        {
            try
            {
                if (TryOpenGuide())
                    return;

                MessageBox.Show(
                    "Cannot find help document.\nExpected: bit_timing_guide.htm or bratavan.chm\n\nExpected path:\n" +
                    InstalledDocRoot,
                    "Bit Timing Guide",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Failed to open guide.\n" + ex.Message,
                    "Bit Timing Guide",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Tries in order: the guide at the doc root, the guide under bratavan, the CHM at the root,
        /// then the CHM under bratavan. Last of all it opens the doc folder itself. Returns false only
        /// if that folder is absent.
        /// </summary>
        private bool TryOpenGuide()
        {
            string htmPath = Path.Combine(InstalledDocRoot, BitTimingGuideFileName);
            if (File.Exists(htmPath))
            {
                Process.Start(htmPath);
                return true;
            }

            // Falls back to a bratavan subfolder of the same doc root.
            string docSubdir = Path.Combine(InstalledDocRoot, "bratavan", BitTimingGuideFileName);
            if (File.Exists(docSubdir))
            {
                Process.Start(docSubdir);
                return true;
            }

            string chmPath = Path.Combine(InstalledDocRoot, HelpChmFileName);
            if (File.Exists(chmPath))
            {
                // If launching hh.exe with the topic fails, the whole CHM is opened instead.
                if (TryOpenChmTopic(chmPath, BitTimingGuideFileName))
                    return true;
                Process.Start(chmPath);
                return true;
            }

            string chmSubdir = Path.Combine(InstalledDocRoot, "bratavan", HelpChmFileName);
            if (File.Exists(chmSubdir))
            {
                if (TryOpenChmTopic(chmSubdir, BitTimingGuideFileName))
                    return true;
                Process.Start(chmSubdir);
                return true;
            }

            if (Directory.Exists(InstalledDocRoot))
            {
                Process.Start(InstalledDocRoot);
                return true;
            }

            return false;
        }

        private static bool TryOpenChmTopic(string chmPath, string topicFileName)
        {
            try
            {
                string normalized = chmPath.Replace('\\', '/');
                string mk = "mk:@MSITStore:" + normalized + "::/" + topicFileName;
                Process.Start(new ProcessStartInfo("hh.exe", "\"" + mk + "\"") { UseShellExecute = true });
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static uint Clamp(uint value, uint min, uint max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Empty, non-numeric, negative or out-of-range text yields 0, which ClampInputs then
        /// raises to each field's minimum.
        /// </summary>
        private static uint ParseUInt(TextBox box)
        {
            if (box == null) return 0;
            return uint.TryParse(box.Text, out uint v) ? v : 0;
        }

        /// <summary>
        /// Skipping identical text avoids an extra TextChanged event. Moving the caret to the end
        /// keeps the typing position after a correction.
        /// </summary>
        private static void SetTextIfChanged(TextBox box, uint value)
        {
            if (box == null) return;
            string next = value.ToString();
            if (box.Text != next)
            {
                box.Text = next;
                box.SelectionStart = box.TextLength;
            }
        }

        /// <summary>
        /// Recalculate and the OK handler both call this, so the preview and the saved values
        /// follow the same limits. Whether txtPrescaler exists decides between data and nominal
        /// mode.
        /// </summary>
        private void ClampInputs(out uint prop, out uint s1, out uint s2, out uint prescaler)
        {
            bool isData = txtPrescaler == null;
            uint s1Max = isData ? MaxDataSeg1 : MaxNominalSeg1;

            prop = Clamp(ParseUInt(txtPropSeg), 0, s1Max - 1);
            s1 = Clamp(ParseUInt(txtSeg1), 1, s1Max);
            s2 = Clamp(ParseUInt(txtSeg2), 1, MaxSeg2);
            prescaler = isData ? _nominalPrescalerForData : ParseUInt(txtPrescaler);
            prescaler = Clamp(prescaler, 1, MaxPrescaler);

            // Seg1 gives way when the pair is too long. For example, in data mode prop 200 plus
            // seg1 100 exceeds 256, so seg1 becomes 56.
            if (prop + s1 > s1Max)
            {
                s1 = s1Max - prop;
                if (s1 < 1)
                {
                    s1 = 1;
                    prop = s1Max - 1;
                }
            }

            // Corrected values are written back so the boxes show what is actually used; clearing
            // the seg1 box, for example, immediately turns it into 1.
            if (!_clampActive)
            {
                _clampActive = true;
                SetTextIfChanged(txtPropSeg, prop);
                SetTextIfChanged(txtSeg1, s1);
                SetTextIfChanged(txtSeg2, s2);
                if (txtPrescaler != null)
                    SetTextIfChanged(txtPrescaler, prescaler);
                else if (lblNominalPrescaler != null)
                    lblNominalPrescaler.Text = prescaler.ToString();
                _clampActive = false;
            }

            if (isData)
            {
                _nominalPrescalerForData = prescaler;
            }
        }
    }
}
