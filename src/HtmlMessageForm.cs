/*
 * Builds a fixed-size dialog with a message strip at the top, a browser filling the middle with
 * the given HTML, and a bottom bar holding the size label and two buttons. The two constructor
 * flags pick the title and the wording of the message and buttons. The buttons only set
 * DialogResult OK or Cancel, so the caller reads the choice from ShowDialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DorbeRix
{
    // Shows the release notes of an update (HTML) with the download size. OK updates, or goes on
    // where the update must be downloaded by hand; Cancel skips the update or exits.
    public class HtmlMessageForm : Form
    {
        private Label lblMessage;
        private WebBrowser wbNotes;
        private Panel pnlButtons;
        private Label lblFileSize;
        private Button btnOk;
        private Button btnCancel;

        public HtmlMessageForm(bool autoUpdate, bool mandatory)
        {
            InitializeComponent();
            Text = mandatory ? "Mandatory update" : "Update found";
            if (autoUpdate)
            {
                lblMessage.Text = mandatory
                    ? "A mandatory update was found. Press Update to install it or Exit to close the application."
                    : "An update was found. Do you want to update now?";
                btnOk.Text = "Update";
                btnCancel.Text = mandatory ? "Exit" : "Not now";
            }
            else
            {
                lblMessage.Text = "The application cannot be updated automatically, download and install the latest version by hand. Continue, or exit?";
                btnOk.Text = "Continue";
                btnCancel.Text = "Exit";
            }
        }

        public void SetFileSize(long fileSize)
        {
            // Sizes round up to whole kilobytes: 1 byte and 1024 bytes both show 1 KB, 1025 bytes
            // show 2 KB; a negative size shows as unknown.
            lblFileSize.Text = fileSize < 0
                ? "Download size: unknown"
                : string.Format("Download size: {0:N0} KB", (fileSize + 1023) / 1024);
        }

        public void LoadContent(string html)
        {
            wbNotes.DocumentText = html;
        }

        private void InitializeComponent()
        {
            lblMessage = new Label();
            wbNotes = new WebBrowser();
            pnlButtons = new Panel();
            lblFileSize = new Label();
            btnOk = new Button();
            btnCancel = new Button();
            pnlButtons.SuspendLayout();
            SuspendLayout();

            // lblMessage
            lblMessage.Dock = DockStyle.Top;
            lblMessage.Padding = new Padding(6);
            lblMessage.Size = new Size(520, 44);

            // wbNotes
            wbNotes.Dock = DockStyle.Fill;

            // lblFileSize
            lblFileSize.AutoSize = true;
            lblFileSize.Location = new Point(9, 14);

            // btnOk
            btnOk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Location = new Point(332, 9);
            btnOk.Size = new Size(85, 23);

            // btnCancel
            btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(423, 9);
            btnCancel.Size = new Size(85, 23);

            // pnlButtons
            pnlButtons.Controls.Add(lblFileSize);
            pnlButtons.Controls.Add(btnOk);
            pnlButtons.Controls.Add(btnCancel);
            pnlButtons.Dock = DockStyle.Bottom;
            pnlButtons.Size = new Size(520, 41);

            // HtmlMessageForm
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            ClientSize = new Size(520, 380);
            Controls.Add(wbNotes);
            Controls.Add(pnlButtons);
            Controls.Add(lblMessage);
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            pnlButtons.ResumeLayout(false);
            pnlButtons.PerformLayout();
            ResumeLayout(false);
        }
    }
}
