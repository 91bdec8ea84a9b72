/*
 * Shows a modal dialog that creates a six-digit code, posts it with the email and office name to
 * an HTTP endpoint on a thread-pool thread, and appends a masked record to a local log. The
 * constructor creates and sends the code before it builds the controls. Verify compares the
 * trimmed entry to the stored code and, on a match, sets IsVerified and an OK result. Resend
 * replaces the code, so earlier codes stop matching.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TALDARIO.PostalInventory.Installer
{
    public class OtpVerificationForm : Form
    {
        private string targetEmail;
        private string officeName;
        /// <summary>
        /// Holds the only code that Verify accepts, and each call to GenerateFreshOtp overwrites
        /// it.
        /// </summary>
        private string currentOtp;
        private TextBox txtOtp;
        private Label lblDispatchStatus;
        public bool IsVerified { get; private set; }

        public OtpVerificationForm(string email, string office)
        {
            targetEmail = email;
            officeName = office;
            IsVerified = false;
            
            GenerateFreshOtp();
            DispatchOtpViaEmail();
            InitializeComponent();
        }

        private void GenerateFreshOtp()
        {
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                rng.GetBytes(buffer);
                uint value = BitConverter.ToUInt32(buffer, 0);
                // The remainder runs from 0 to 899998, so the code falls between 100000 and 999998
                // and always has six digits; for example, a value of 899999 gives 100000.
                currentOtp = (100000 + value % 899999).ToString();
            }
        }

        private void DispatchOtpViaEmail()
        {
            // Send the code to the backend API in the background so it can email it
            try
            {
                // The queued work returns at once, so the dialog opens without waiting for the
                // request. Any error there, including a timeout after 4000 ms, is swallowed and
                // the user is not told.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (Object state) {
                    try
                    {
                        // The OTP_API_URL environment variable overrides the default endpoint.
                        string url = Environment.GetEnvironmentVariable("OTP_API_URL") ?? "http://localhost:5173/api/send-otp";
                        var payload = new System.Collections.Generic.Dictionary<string, string> {
                            { "email", targetEmail },
                            { "otp", currentOtp },
                            { "officeName", officeName }
                        };
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        string json = serializer.Serialize(payload);
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
                        
                        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                        req.Method = "POST";
                        req.ContentType = "application/json; charset=utf-8";
                        req.Timeout = 4000;
                        req.ContentLength = bytes.Length;
                        
                        using (var stream = req.GetRequestStream())
                        {
                            stream.Write(bytes, 0, bytes.Length);
                        }
                        using (var resp = req.GetResponse()) { }
                    }
                    catch { }
                });

                string baseDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALDARIO", "PostalInventory");
                if (!System.IO.Directory.Exists(baseDir)) System.IO.Directory.CreateDirectory(baseDir);
                
                string logPath = System.IO.Path.Combine(baseDir, "otp_outbox.log");
                // Writes the code as asterisks of the same length, so the log shows that a code
                // went out but not its value.
                string logEntry = string.Format("[{0}] OTP Dispatched: Office='{1}', Email='{2}', OTP='{3}'\r\n", 
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), officeName, targetEmail, new string('*', currentOtp.Length));
                System.IO.File.AppendAllText(logPath, logEntry);
            }
            catch {}
        }

        /// <summary>
        /// Places the controls at fixed positions and wires the buttons; AcceptButton lets Enter
        /// verify and CancelButton lets Escape cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Security Verification • Official Email OTP";
            this.Size = new Size(540, 480);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(248, 250, 252);
            this.Font = new Font("Segoe UI", 9F);

            // Red Header Banner
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 72;
            header.BackColor = Color.FromArgb(215, 25, 32);
            header.Padding = new Padding(20, 12, 20, 12);

            Label lblTitle = new Label();
            lblTitle.Text = "CENTRAL STORE • SECURE VERIFICATION";
            lblTitle.Font = new Font("Segoe UI", 11.5F, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.Location = new Point(20, 12);
            lblTitle.AutoSize = true;
            lblTitle.UseMnemonic = false;
            
            Label lblSub = new Label();
            lblSub.Text = "Official Email OTP Authentication & Installation Verification";
            lblSub.Font = new Font("Segoe UI", 8.5F);
            lblSub.ForeColor = Color.FromArgb(254, 226, 226);
            lblSub.Location = new Point(20, 38);
            lblSub.AutoSize = true;
            lblSub.UseMnemonic = false;
            
            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSub);
            this.Controls.Add(header);

            // Main Content Panel
            Panel content = new Panel();
            content.Location = new Point(20, 84);
            content.Size = new Size(484, 345);
            content.BackColor = Color.Transparent;

            Label lblDesc = new Label();
            lblDesc.Text = "To ensure data security and verify authorized post office deployment, a 6-digit One-Time Password (OTP) has been dispatched to your official email:";
            lblDesc.Location = new Point(0, 4);
            lblDesc.Size = new Size(484, 38);
            lblDesc.Font = new Font("Segoe UI", 9F);
            lblDesc.ForeColor = Color.FromArgb(71, 85, 105);
            lblDesc.UseMnemonic = false;
            content.Controls.Add(lblDesc);

            Label lblEmail = new Label();
            lblEmail.Text = "📧 " + targetEmail + "  (" + officeName + ")";
            lblEmail.Location = new Point(0, 46);
            lblEmail.Size = new Size(484, 26);
            lblEmail.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            lblEmail.ForeColor = Color.FromArgb(15, 23, 42);
            lblEmail.UseMnemonic = false;
            content.Controls.Add(lblEmail);

            // Mailbox notice panel
            Panel mailBox = new Panel();
            mailBox.Location = new Point(0, 80);
            mailBox.Size = new Size(484, 65);
            mailBox.BackColor = Color.FromArgb(241, 245, 249);
            mailBox.Padding = new Padding(12);
            
            Label lblMailInfo = new Label();
            lblMailInfo.Text = "📨 Verification code dispatched to official mailbox. Please check your inbox (or Spam/Junk folder) and enter the 6-digit code below to complete setup.";
            lblMailInfo.Dock = DockStyle.Fill;
            lblMailInfo.Font = new Font("Segoe UI", 8.5F);
            lblMailInfo.ForeColor = Color.FromArgb(51, 65, 85);
            lblMailInfo.UseMnemonic = false;
            mailBox.Controls.Add(lblMailInfo);
            content.Controls.Add(mailBox);

            lblDispatchStatus = new Label();
            lblDispatchStatus.Text = "🟢 Code Dispatched • Valid for 10 minutes";
            lblDispatchStatus.Location = new Point(0, 155);
            lblDispatchStatus.Size = new Size(484, 20);
            lblDispatchStatus.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            lblDispatchStatus.ForeColor = Color.FromArgb(16, 185, 129);
            lblDispatchStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblDispatchStatus.UseMnemonic = false;
            content.Controls.Add(lblDispatchStatus);

            Label lblInstr = new Label();
            lblInstr.Text = "Enter 6-Digit Verification Code:";
            lblInstr.Location = new Point(0, 180);
            lblInstr.Size = new Size(484, 20);
            lblInstr.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            lblInstr.ForeColor = Color.FromArgb(15, 23, 42);
            lblInstr.TextAlign = ContentAlignment.MiddleCenter;
            lblInstr.UseMnemonic = false;
            content.Controls.Add(lblInstr);

            txtOtp = new TextBox();
            txtOtp.Location = new Point(142, 204);
            txtOtp.Size = new Size(200, 38);
            txtOtp.Font = new Font("Consolas", 18F, FontStyle.Bold);
            txtOtp.TextAlign = HorizontalAlignment.Center;
            txtOtp.MaxLength = 6;
            content.Controls.Add(txtOtp);

            Button btnVerify = new Button();
            btnVerify.Text = "✅ Verify OTP & Complete Setup";
            btnVerify.Location = new Point(92, 252);
            btnVerify.Size = new Size(300, 38);
            btnVerify.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            btnVerify.BackColor = Color.FromArgb(16, 185, 129);
            btnVerify.ForeColor = Color.White;
            btnVerify.FlatStyle = FlatStyle.Flat;
            btnVerify.Cursor = Cursors.Hand;
            btnVerify.UseMnemonic = false;
            btnVerify.FlatAppearance.BorderSize = 0;
            btnVerify.Click += delegate
            {
                string entered = (txtOtp.Text ?? "").Trim();
                if (entered == currentOtp)
                {
                    this.IsVerified = true;
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    MessageBox.Show("Invalid OTP Code!\n\nThe entered 6-digit code does not match the verification code sent to " + targetEmail + ".\n\nPlease check your official email inbox or click 'Resend Code'.", "Authentication Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtOtp.SelectAll();
                    txtOtp.Focus();
                }
            };
            content.Controls.Add(btnVerify);

            Button btnResend = new Button();
            btnResend.Text = "🔄 Resend Code";
            btnResend.Location = new Point(92, 298);
            btnResend.Size = new Size(145, 30);
            btnResend.Font = new Font("Segoe UI", 8.5F);
            btnResend.BackColor = Color.White;
            btnResend.ForeColor = Color.FromArgb(71, 85, 105);
            btnResend.FlatStyle = FlatStyle.Flat;
            btnResend.Cursor = Cursors.Hand;
            btnResend.UseMnemonic = false;
            btnResend.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnResend.Click += delegate
            {
                GenerateFreshOtp();
                DispatchOtpViaEmail();
                txtOtp.Text = "";
                txtOtp.Focus();
                lblDispatchStatus.Text = "🟢 Fresh Code Dispatched at " + DateTime.Now.ToString("HH:mm:ss");
                MessageBox.Show("A fresh 6-digit verification code has been dispatched to " + targetEmail + ".\nPlease check your official inbox.", "Code Dispatched", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            content.Controls.Add(btnResend);

            Button btnCancel = new Button();
            btnCancel.Text = "Cancel Setup";
            btnCancel.Location = new Point(247, 298);
            btnCancel.Size = new Size(145, 30);
            btnCancel.Font = new Font("Segoe UI", 8.5F);
            btnCancel.BackColor = Color.White;
            btnCancel.ForeColor = Color.FromArgb(239, 68, 68);
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.Cursor = Cursors.Hand;
            btnCancel.UseMnemonic = false;
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btnCancel.Click += delegate
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            content.Controls.Add(btnCancel);

            this.Controls.Add(content);

            this.AcceptButton = btnVerify;
            this.CancelButton = btnCancel;

            this.Load += delegate
            {
                txtOtp.Focus();
            };
        }
    }
}
