/*
 * End-to-end tests for the OTP dialog. Each test opens the form against a local HttpListener,
 * reads the JSON the form POSTs, and finds and clicks controls by their text. A WinForms timer
 * closes every other open form and records its title, so modal boxes neither block a test nor go
 * unchecked. Parallel runs are disabled because all tests share one fixed listener prefix and the
 * process-wide environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TALDARIO.PostalInventory.Installer.Tests
{
    // Drives the dialog as the installer does, with this test's own listener as the backend API.
    public class OtpVerificationFormTests : IDisposable
    {
        private const string Email = "officer@post.example";
        private const string Office = "Central Office";
        private readonly HttpListener backend = new HttpListener();
        /// <summary>
        /// A WinForms timer ticks only while a message loop runs, such as the modal loop of a box.
        /// Each box therefore closes within about 200 ms of opening.
        /// </summary>
        private readonly Timer boxCloser = new Timer { Interval = 200 };
        /// <summary>
        /// Titles in closing order. Tests compare the whole list, so any unexpected box makes them
        /// fail.
        /// </summary>
        private readonly List<string> closedBoxes = new List<string>();
        private readonly OtpVerificationForm form;

        public OtpVerificationFormTests()
        {
            // Same prefix as the OtpMailer stub. Two listeners cannot register one prefix, so the
            // stub must not run during tests.
            backend.Prefixes.Add("http://localhost:5173/api/send-otp/");
            backend.Start();
            // Constructing the form is enough to post the first code (the OTP_API_URL case never
            // calls Show). NextDispatch reads that request later.
            form = new OtpVerificationForm(Email, Office);
            form.Show();
            // Message boxes are modal: close every form but the dialog while one is up.
            boxCloser.Tick += delegate
            {
                // ToList takes a snapshot, because Close removes forms from OpenForms during the
                // loop.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                {
                    closedBoxes.Add(box.Text);
                    box.Close();
                }
            };
            boxCloser.Start();
        }

        public void Dispose()
        {
            boxCloser.Dispose();
            form.Dispose();
            backend.Close();
        }

        private Dictionary<string, string> NextDispatch()
        {
            // Accepts one request, waiting at most 10 s. Closing the response answers with the
            // default 200, and the JSON body is parsed into string pairs.
            var pending = backend.GetContextAsync();
            Assert.True(pending.Wait(10000), "no code reached the backend");
            var context = pending.Result;
            Assert.Equal("POST", context.Request.HttpMethod);
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.Close();
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, string>>(body);
        }

        private static IEnumerable<Control> All(Control parent)
        {
            // Depth-first flattening, each control before its children, so buttons and boxes
            // nested in panels are found.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        private void Click(string buttonText)
        {
            // Single throws unless exactly one button caption contains the text.
            All(form).OfType<Button>().Single(b => b.Text.Contains(buttonText)).PerformClick();
        }

        private void Submit(string code)
        {
            // Assumes the dialog has exactly one text box, for the code.
            All(form).OfType<TextBox>().Single().Text = code;
            Click("Verify");
        }

        [Fact]
        public void OpeningDispatchesSixDigitCodeAndLogsIt()
        {
            var sent = NextDispatch();
            Assert.Equal(Email, sent["email"]);
            Assert.Equal(Office, sent["officeName"]);
            Assert.Matches("^[0-9]{6}$", sent["otp"]);
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALDARIO", "PostalInventory", "otp_outbox.log");
            // The outbox log keeps the office and e-mail but masks the code as six asterisks. Only
            // the last line is checked, since the file grows across runs.
            Assert.Contains(string.Format("Office='{0}', Email='{1}', OTP='******'", Office, Email), File.ReadAllLines(log).Last());
            // OTP_API_URL points the dispatch at another backend.
            backend.Stop();
            backend.Prefixes.Clear();
            // A prefix must end in a slash. "/mail/" matches the request path /mail/send-otp.
            backend.Prefixes.Add("http://localhost:5174/mail/");
            backend.Start();
            Environment.SetEnvironmentVariable("OTP_API_URL", "http://localhost:5174/mail/send-otp");
            try
            {
                using (new OtpVerificationForm(Email, Office))
                {
                    Assert.Equal(Email, NextDispatch()["email"]);
                }
            }
            finally
            {
                // Cleared in finally so later tests in this process go back to the default URL.
                Environment.SetEnvironmentVariable("OTP_API_URL", null);
            }
        }

        [Fact]
        public void WrongCodeWarnsAndDispatchedCodeVerifies()
        {
            string code = NextDispatch()["otp"];
            // Picks a code that cannot equal the dispatched one: if 123456 was sent, 654321 is
            // submitted.
            Submit(code == "123456" ? "654321" : "123456");
            Assert.Equal(new[] { "Authentication Failed" }, closedBoxes);
            Assert.False(form.IsVerified);
            // A rejected code leaves the dialog open for another try.
            Assert.True(form.Visible);
            Submit(code);
            Assert.True(form.IsVerified);
            // Success sets DialogResult to OK.
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }

        [Fact]
        public void ResendDispatchesFreshCodeAndRetiresTheOldOne()
        {
            string oldCode = NextDispatch()["otp"];
            Click("Resend");
            string newCode = NextDispatch()["otp"];
            Assert.NotEqual(oldCode, newCode);
            // Resend also clears the text box.
            Assert.Equal("", All(form).OfType<TextBox>().Single().Text);
            Assert.Contains(All(form).OfType<Label>(), l => l.Text.Contains("Fresh Code Dispatched"));
            Submit(oldCode);
            // Resend shows a "Code Dispatched" box first, then the old code is rejected like any
            // wrong code.
            Assert.Equal(new[] { "Code Dispatched", "Authentication Failed" }, closedBoxes);
            Submit(newCode);
            Assert.True(form.IsVerified);
        }

        [Fact]
        public void CancelClosesUnverified()
        {
            // Cancel works without any code being entered, and the dialog stays unverified.
            Click("Cancel");
            Assert.Equal(DialogResult.Cancel, form.DialogResult);
            Assert.False(form.IsVerified);
        }
    }
}
