// Stand-in for the backend's e-mail API (POST http://localhost:5173/api/send-otp).
// This machine has no mail server, so each message is delivered to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace OtpMailer
{
    public static class Program
    {
        public static void Main()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:5173/api/send-otp/");
            listener.Start();
            Console.WriteLine("OtpMailer: listening on http://localhost:5173/api/send-otp");
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            while (true)
            {
                var context = listener.GetContext();
                if (context.Request.HttpMethod != "POST")
                {
                    context.Response.StatusCode = 405;
                    context.Response.Close();
                    continue;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, System.Text.Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var mail = serializer.Deserialize<Dictionary<string, string>>(body);
                Console.WriteLine("To: " + mail["email"]);
                Console.WriteLine("Subject: Your installation verification code");
                Console.WriteLine();
                Console.WriteLine("Office: " + mail["officeName"]);
                Console.WriteLine("Your 6-digit verification code is " + mail["otp"] + ". It is valid for 10 minutes.");
                Console.WriteLine(new string('-', 40));
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
