using System.Linq;
using System.Windows.Forms;
using Xunit;
using static SelleNixWinForms.Tests.Forms;

namespace SelleNixWinForms.Tests
{
    public class DialogTests
    {
        [Fact]
        public void MainWindowStartsReadyAndDisconnected()
        {
            using (var form = new MainForm())
            {
                Assert.Equal("Status: Ready", Status(form));
                Assert.Equal("State: Disconnected", Get<ToolStripStatusLabel>(form, "nodeStateLabel").Text);
            }
        }

        [Fact]
        public void NominalFdRateAndSamplePointFromSegments()
        {
            // Click runs the OK handler without showing the dialog, and the results are read
            // straight after.
            using (var dlg = new CustomBaudForm(true, false, 1, "00", "14", 31, 32, 16, 1, false))
            {
                Click(dlg, "BtnOk_Click");
                Assert.Equal(1_000_000UL, dlg.ComputedBitRateBps);
                Assert.Equal("Sample Point: 80.00%", Get<Label>(dlg, "lblCalcSamplePoint").Text);
            }
        }

        [Fact]
        public void DataRateClampsSeg1AndShowsTdcOffset()
        {
            // With these segment values, PropSeg comes back as 200 and Seg1 is clamped to 56.
            using (var dlg = new CustomBaudForm(true, true, 1, "00", "14", 200, 100, 16, 1, false))
            {
                Click(dlg, "BtnOk_Click");
                Assert.Equal(200u, dlg.PropSeg);
                Assert.Equal(56u, dlg.Seg1);
            }

            using (var dlg = new CustomBaudForm(true, true, 1, "00", "14", 31, 32, 16, 1, true))
            {
                // The TDC offset label is filled at construction, with no OK needed.
                Assert.Equal("TDC Offset: 65", Get<Label>(dlg, "lblCalcTdcOffset").Text);
            }
        }

        [Fact]
        public void ClassicBoardReturnsBtrBytesAsTyped()
        {
            using (var dlg = new CustomBaudForm(false, false, 1, "00", "14", 31, 32, 16, 1, false))
            {
                Get<TextBox>(dlg, "txtBtr0").Text = "03";
                Get<TextBox>(dlg, "txtBtr1").Text = "1C";
                Click(dlg, "BtnOk_Click");
                Assert.Equal("03", dlg.Btr0Hex);
                Assert.Equal("1C", dlg.Btr1Hex);
                // A classic board returns the BTR bytes but computes no bit rate.
                Assert.Equal(0UL, dlg.ComputedBitRateBps);
            }
        }

        [Fact]
        public void DataEditorPadsAndJoinsBytes()
        {
            using (var dlg = new EditDataForm("11 22", 12))
            {
                // Only two bytes are given, so boxes 2 to 11 are padded with "00".
                Assert.Equal(12, dlg.Controls.OfType<TextBox>().Count());
                ((TextBox)dlg.Controls["txtByte11"]).Text = "AB";
                Click(dlg, "BtnOk_Click");
                Assert.Equal("11 22 00 00 00 00 00 00 00 00 00 AB", dlg.DataHex);
            }
        }

        [Fact]
        public void HexBoxesKeepHexDigitsAndClampStandardId()
        {
            using (var form = new MainForm())
            {
                var from = Get<TextBox>(form, "txtFilterFrom");
                // Non-hex characters are dropped and the rest is uppercased.
                from.Text = "zz1f";
                Assert.Equal("1F", from.Text);

                var txId = Get<TextBox>(form, "txtTxId");
                // A standard ID is clamped to 7FF.
                txId.Text = "FFF";
                Assert.Equal("7FF", txId.Text);
            }
        }
    }
}
