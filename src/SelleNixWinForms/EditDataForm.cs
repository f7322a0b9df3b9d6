using System;
using System.Drawing;
using System.Windows.Forms;

namespace SelleNixWinForms
{
    /// <summary>
    /// Dialog for the data bytes of one frame, up to 64 for CAN FD. Each box holds one byte as two
    /// hex digits, eight to a row, like the main window's eight data boxes.
    /// </summary>
    public class EditDataForm : Form
    {
        /// <summary>
        /// Eight boxes to a row; both the box layout and the window width are derived from this.
        /// </summary>
        private const int BytesPerRow = 8;

        private TextBox[] txtBytes;
        private Button btnOk;
        private Button btnCancel;

        // The edited bytes, space-separated; written on OK only.
        public string DataHex { get; private set; }

        public EditDataForm(string dataHex, int length)
        {
            DataHex = dataHex;
            string[] parts = dataHex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Rows round up and are never fewer than one. For example, length 12 gives 2 rows, and
            // length 0 still gives 1 row so the buttons keep their place.
            int rows = Math.Max(1, (length + BytesPerRow - 1) / BytesPerRow);

            // Window Setup
            Text = $"Edit Data ({length} bytes)";
            // With eight 35-pixel columns this is 300 wide. The height leaves room for the button
            // row below the last row of boxes.
            ClientSize = new Size(20 + BytesPerRow * 35, 60 + rows * 30);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            txtBytes = new TextBox[length];
            for (int i = 0; i < length; i++)
            {
                // Boxes beyond the supplied bytes start at "00". Supplied bytes beyond length are
                // dropped.
                txtBytes[i] = new TextBox
                {
                    Name = $"txtByte{i}",
                    Location = new Point(10 + (i % BytesPerRow) * 35, 10 + (i / BytesPerRow) * 30),
                    Size = new Size(30, 23),
                    TextAlign = HorizontalAlignment.Center,
                    MaxLength = 2,
                    Text = i < parts.Length ? parts[i] : "00"
                };
            }
            Controls.AddRange(txtBytes);

            int btnY = 20 + rows * 30;
            btnOk = new Button
            {
                Text = "OK",
                Location = new Point(ClientSize.Width - 190, btnY),
                Size = new Size(85, 28),
                DialogResult = DialogResult.OK
            };
            // DataHex is set in this handler, so it already holds the new bytes when ShowDialog
            // returns OK.
            btnOk.Click += BtnOk_Click;

            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(ClientSize.Width - 95, btnY),
                Size = new Size(85, 28),
                DialogResult = DialogResult.Cancel
            };

            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            // Enter acts as OK and Escape as Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            string[] bytes = new string[txtBytes.Length];
            for (int i = 0; i < txtBytes.Length; i++)
                bytes[i] = txtBytes[i].Text;
            // There is one entry per box, so the result always has exactly length entries, taken
            // as typed.
            DataHex = string.Join(" ", bytes);
        }
    }
}
