/*
 * Shows the OTP verification dialog modally for the e-mail and office given as arguments, then
 * prints whether verification succeeded.
 */
using System;

namespace TALDARIO.PostalInventory.Installer
{
    public static class Program
    {
        // Usage: Example.exe <official email> <office name>
        [STAThread]
        public static void Main(string[] args)
        {
            using (var form = new OtpVerificationForm(args[0], args[1]))
            {
                form.ShowDialog();
                Console.WriteLine(form.IsVerified ? "Verified" : "Not verified");
            }
        }
    }
}
