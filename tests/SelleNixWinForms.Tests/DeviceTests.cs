using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LORVOVIK;
using Xunit;
using static SelleNixWinForms.Tests.Forms;

namespace SelleNixWinForms.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Forces the error counters of an open port so that the node-state label can be driven
        /// through each level.
        /// </summary>
        [DllImport("LORVOVIK.dll")]
        private static extern int cnio_stub_set_error_counters(IntPtr hPort, int tec, int rec);

        /// <summary>
        /// Boards are looked up by their place in the enumeration, matching the form's "Board N"
        /// entries.
        /// </summary>
        private static uint BoardId(int board)
        {
            var devices = new CNIO_DEV_INFO[4];
            BrataVanAPI.cnio_enum_devices(devices, 4);
            return devices[board].CNIOID;
        }

        /// <summary>
        /// Skip(1) drops the first column. Each row reads ID|flags|length|data, e.g. "7FF|STD|8|11
        /// 22 33 44 55 66 77 FF".
        /// </summary>
        private static string[] Rows(Session s) =>
            s.Get<DataGridView>("gridRx").Rows.Cast<DataGridViewRow>()
                .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => c.Value))).ToArray();

        /// <summary>Polls as the status timer does until the label shows the expected text.</summary>
        private static string PollUntil(Session s, string label, string expected)
        {
            string text = null!;
            // Polls up to 50 times, 20 ms apart. It returns the last text seen, so a failing
            // assert shows the actual label.
            for (int i = 0; i < 50 && text != expected; i++)
            {
                Call(s.Form, "PollNodeState");
                text = s.Get<ToolStripStatusLabel>(label).Text;
                if (text != expected) Thread.Sleep(20);
            }
            return text;
        }

        [Fact]
        public void DeviceDropDownListsBoardsAndTheirControllers()
        {
            using (var s = new Session(1, 0))
            {
                // The device list holds two boards with two controllers each.
                Assert.Equal(new[] { "Board 0", "Board 1" }, s.Get<ComboBox>("cbDevice").Items.Cast<string>());
                Assert.Equal(new[] { "Controller 0", "Controller 1" }, s.Get<ComboBox>("cbController").Items.Cast<string>());
            }
        }

        [Fact]
        public void OpenTellsFdCapabilityAndCloseDisconnects()
        {
            using (var s = new Session(0, 1))
            {
                // Board 0 is FD capable; board 1 is classical only, so its FD and self-reception
                // controls stay disabled.
                Assert.Equal("Status: Opened Board 0 Port 1. Device is CAN FD Capable.", Status(s.Form));
                Assert.True(s.Get<RadioButton>("rbFd").Enabled);
                Assert.Equal("Status: Disconnected.", s.Click("btnClose_Click"));
                Assert.True(s.Get<Button>("btnOpen").Enabled);
            }

            using (var s = new Session(1, 0))
            {
                Assert.Equal("Status: Opened Board 1 Port 0. Device is Classical CAN only.", Status(s.Form));
                Assert.False(s.Get<RadioButton>("rbFd").Enabled);
                Assert.False(s.Get<CheckBox>("chkSelfReception").Enabled);
            }
        }

        [Fact]
        public void OpeningAPortInUseFails()
        {
            // Holding this port open outside the form makes the form's open fail. The finally
            // block releases it for later tests.
            IntPtr other = BrataVanAPI.cnio_open(BoardId(0), 1);
            try
            {
                using (var s = new Session(0, 1))
                {
                    Assert.Equal("Status: Failed to open port (Device in use?).", Status(s.Form));
                    Assert.False(s.Get<Button>("btnStart").Enabled);
                }
            }
            finally
            {
                BrataVanAPI.cnio_close(other);
            }
        }

        [Fact]
        public void StartsAtPresetAndUserDefinedRates()
        {
            using (var s = new Session(0, 0))
            {
                Assert.Equal("Status: CAN Controller Started.", s.Click("btnStart_Click"));
                Assert.Equal("Status: CAN Controller Stopped.", s.Click("btnStop_Click"));

                // Start must succeed at the preset classic and FD rates.
                s.Get<RadioButton>("rbFd").Checked = true;
                Assert.Equal("Status: CAN Controller Started.", s.Click("btnStart_Click"));
                Assert.Equal("Status: CAN Controller Stopped.", s.Click("btnStop_Click"));

                s.Get<RadioButton>("rbClassic").Checked = true;
                // The flag is raised only while "User Defined" is selected, and lowered again
                // before Start.
                Set(s.Form, "_baudSelectionInternalChange", true);
                s.Get<ComboBox>("cbBaudRateClassic").SelectedItem = "User Defined";
                Set(s.Form, "_baudSelectionInternalChange", false);
                Assert.Equal("Status: CAN Controller Started.", s.Click("btnStart_Click"));
            }
        }

        [Fact]
        public void SelfReceivedClassicAndFdFramesShowInTheGrid()
        {
            using (var s = new Session(0, 0))
            {
                s.Click("btnStart_Click");
                s.Get<CheckBox>("chkSelfReception").Checked = true;
                Assert.Equal("Status: Message Sent.", s.Click("btnSend_Click"));
                // The second receive, with nothing queued, adds no row.
                s.Click("btnReceive_Click");
                s.Click("btnReceive_Click");
                Assert.Equal(new[] { "7FF|STD|8|11 22 33 44 55 66 77 FF" }, Rows(s));

                s.Click("btnStop_Click");
                s.Get<RadioButton>("rbFd").Checked = true;
                s.Click("btnStart_Click");
                s.Get<CheckBox>("chkExtended").Checked = true;
                s.Get<CheckBox>("chkTxFdFrame").Checked = true;
                s.Get<CheckBox>("chkTxBRS").Checked = true;
                s.Get<CheckBox>("chkSelfReception").Checked = true;
                // A length of 12 sends the eight default bytes followed by four zero bytes.
                s.Get<ComboBox>("cbTxLength").SelectedItem = "12";
                Assert.Equal("Status: Message Sent.", s.Click("btnSend_Click"));
                s.Click("btnReceive_Click");
                // Row 0 still holds the classic frame, because stopping and restarting leaves the
                // grid as it was.
                Assert.Equal("1FFFFFFF|EXT FD BRS|12|11 22 33 44 55 66 77 FF 00 00 00 00", Rows(s)[1]);
            }
        }

        [Fact]
        public void ClassicBoardReceivesFromItsOtherPortWithinTheFilterRange()
        {
            using (var s = new Session(1, 0))
            {
                // The filter range is 0x100 to 0x1FF: 0x123 passes and 0x7FF is dropped.
                s.Get<TextBox>("txtFilterFrom").Text = "100";
                s.Get<TextBox>("txtFilterTo").Text = "1FF";
                s.Click("btnStart_Click");

                // This is the second port of board 1, opened outside the form, sending to the
                // form's port.
                IntPtr other = BrataVanAPI.cnio_open(BoardId(1), 1);
                try
                {
                    BrataVanAPI.cnio_init(other, 0, 0x031C);
                    BrataVanAPI.cnio_start(other);
                    foreach (uint id in new uint[] { 0x123, 0x7FF })
                    {
                        // Only Length bytes of the eight-byte buffer reach the grid.
                        var msg = new CNIO_MSG { ID = id, Length = 2, Data = new byte[] { 0xAA, 0xBB, 0, 0, 0, 0, 0, 0 } };
                        Assert.Equal(1, BrataVanAPI.cnio_send_message(other, ref msg, 100));
                        // Each frame is received right after it is sent.
                        s.Click("btnReceive_Click");
                    }
                }
                finally
                {
                    BrataVanAPI.cnio_close(other);
                }

                Assert.Equal(new[] { "123|STD|2|AA BB" }, Rows(s));
                Assert.Equal("Status: Message count: 1", s.Click("btnMessageCount_Click"));
                Assert.Equal("Status: Messages cleared.", s.Click("btnClearMessages_Click"));
                Assert.Empty(Rows(s));
            }
        }

        [Fact]
        public void RangeBecomesStandardOrExtendedAcceptanceMask()
        {
            using (var form = new MainForm())
            {
                // The last two arguments are outputs and come back in args[2] and args[3].
                var args = new object[] { 0x100u, 0x10Fu, null!, null! };
                Call(form, "BuildLegacyAccMaskFromRange", args);
                Assert.Equal(0x20000000u, args[2]);
                Assert.Equal(0x01F0FFFFu, args[3]);

                // Here from is above to and past 0x7FF, which gives the extended mask.
                args = new object[] { 0x123456FFu, 0x12345600u, null!, null! };
                Call(form, "BuildLegacyAccMaskFromRange", args);
                Assert.Equal(0x91A2B000u, args[2]);
                Assert.Equal(0x000007FFu, args[3]);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void NodeStateFollowsTheErrorCounters(int board)
        {
            using (var s = new Session(board, 0))
            {
                s.Click("btnStart_Click");
                IntPtr port = s.Get<IntPtr>("_hPort");
                Assert.Equal("ACTIVE", PollUntil(s, "nodeStateLabel", "ACTIVE"));
                // The counter values sit just past the CAN limits of 96, 128 and 256.
                cnio_stub_set_error_counters(port, 100, 0);
                Assert.Equal("Error WARNING", PollUntil(s, "nodeStateLabel", "Error WARNING"));
                cnio_stub_set_error_counters(port, 0, 130);
                Assert.Equal("Error PASSIVE", PollUntil(s, "nodeStateLabel", "Error PASSIVE"));
                cnio_stub_set_error_counters(port, 300, 0);
                Assert.Equal("BUS OFF", PollUntil(s, "nodeStateLabel", "BUS OFF"));
            }
        }

        [Fact]
        public void UnreadFramesOverrunTheQueueUntilCleared()
        {
            using (var s = new Session(0, 0))
            {
                s.Click("btnStart_Click");
                s.Get<CheckBox>("chkSelfReception").Checked = true;
                // Seventeen unread self-received frames are enough to overrun the receive queue.
                for (int i = 0; i < 17; i++)
                    s.Click("btnSend_Click");
                Assert.Equal("OVERRUN", PollUntil(s, "overrunLabel", "OVERRUN"));
                Assert.Equal("Status: Clear Data Overrun done.", s.Click("btnClearOverrun_Click"));
                // After the overrun is cleared, the label goes back to empty.
                Assert.Equal("", PollUntil(s, "overrunLabel", ""));
            }
        }
    }
}
