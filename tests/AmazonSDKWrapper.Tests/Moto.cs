using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AmazonSDKWrapper.Tests
{
    // Starts the AWS stand-in (moto) once for the run on a free port of 127.0.0.1, points the SDK at it
    // through its own settings, and stops it when the run ends: it exits when its input, held by the test host, closes.
    public static class Moto
    {
        public static readonly string Url;
        /// <summary>
        /// Disposing of this process or dropping its input would close the pipe and end the server.
        /// </summary>
        static Process m_server;   // held for the whole run: moto lives as long as its input pipe stays open

        static Moto()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the OS pick a free port; the listener is stopped so moto can bind it.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            // A thread reads stdin until it closes, then calls os._exit(0), so the server dies
            // with the test host that holds its input.
            var start = new ProcessStartInfo("python3", "-c \"import sys, os, threading; threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0))).start(); sys.path.append('/usr/lib/python3/dist-packages'); from moto.server import main; main()\" -H 127.0.0.1 -p " + port)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            m_server = Process.Start(start);
            // Output and error are read without pause and thrown away, so full pipes never block
            // the server.
            m_server.OutputDataReceived += (s, e) => { };
            m_server.ErrorDataReceived += (s, e) => { };
            m_server.BeginOutputReadLine();
            m_server.BeginErrorReadLine();
            // The SDK sends every request, instance-metadata lookups included, to the local
            // server.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", Url);
            Environment.SetEnvironmentVariable("AWS_EC2_METADATA_SERVICE_ENDPOINT", Url);
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "testing");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "testing");
            // The region setting the wrapper reads; WithSettings can change it for a single test.
            Environment.SetEnvironmentVariable("AmazonRegion", "us-east-1");
            // Polls until the server answers: up to 300 failures 200 ms apart, about 60 s. After
            // that the WebException is no longer caught and leaves the static constructor.
            for (int i = 0; ; i++)
            {
                try { Reset(); break; }
                catch (WebException) when (i < 300) { Thread.Sleep(200); }
            }
        }

        // Clears the stand-in's data, so that each test sees only what it makes.
        public static void Reset()
        {
            // A POST with an empty body wipes all of the server's data.
            using (var client = new WebClient())
                client.UploadString(Url + "/moto-api/reset", "");
        }
    }

    // Base of the tests: a clean stand-in, and the facade as the host creates it.
    public abstract class MotoTest
    {
        protected const string Region = "us-east-1";

        protected MotoTest()
        {
            // Every test wipes the whole shared server and changes process-wide variables, so
            // tests must not run in parallel.
            Moto.Reset();
        }

        protected static CAmazonSDKWrapper Connected()
        {
            var wrapper = new CAmazonSDKWrapper();
            Assert.True(wrapper.initialize("tests", "AmazonSDKWrapperTests", 1));
            Assert.True(wrapper.Connect(Region, "testing", "testing"), wrapper.GetLastErrorString());
            return wrapper;
        }

        // Runs body with the settings given as name, value pairs (null = unset), restoring them afterwards.
        protected static void WithSettings(Action body, params string[] nameValues)
        {
            var saved = new Dictionary<string, string>();
            // nameValues must come in pairs; an odd count throws IndexOutOfRange.
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                saved[nameValues[i]] = Environment.GetEnvironmentVariable(nameValues[i]);
                // A null value removes the variable.
                Environment.SetEnvironmentVariable(nameValues[i], nameValues[i + 1]);
            }
            try { body(); }
            finally { foreach (var s in saved) Environment.SetEnvironmentVariable(s.Key, s.Value); }
        }

        // Runs body with the machine's time zone set to zone (TZ).
        protected static void InTimeZone(string zone, Action body)
        {
            // Cached zone data is cleared after TZ changes so that TimeZoneInfo.Local reads it
            // again, and cleared once more after restoring so later tests get the real zone.
            try { WithSettings(() => { TimeZoneInfo.ClearCachedData(); body(); }, "TZ", zone); }
            finally { TimeZoneInfo.ClearCachedData(); }
        }

        // Runs python with boto3 against the stand-in, for what the SDK clients cannot make; c('iam') makes a client (c('rds', 'us-west-2') one of another region). Returns what it prints.
        protected static string Boto(string code)
        {
            string file = Path.GetTempFileName();
            // Carriage returns are removed so code written with Windows line endings still runs as
            // Python; c() uses us-east-1 unless a region is given.
            File.WriteAllText(file, "import boto3\nc = lambda s, r='us-east-1': boto3.client(s, endpoint_url='" + Moto.Url +
                "', region_name=r, aws_access_key_id='testing', aws_secret_access_key='testing')\n" + code.Replace("\r", ""));
            var start = new ProcessStartInfo("python3", file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd(), error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                File.Delete(file);
                // A nonzero exit fails the test with Python's error output as the message.
                Assert.True(p.ExitCode == 0, error);
                return output.Trim();
            }
        }

        // The query-protocol requests (URL-decoded form bodies) that the stand-in received while act ran, from its recorder.
        protected static List<string> Recorded(Action act)
        {
            using (var web = new WebClient())
            {
                // The recording is reset before starting, so only requests made during act are
                // returned.
                web.UploadString(Moto.Url + "/moto-api/recorder/reset-recording", "");
                web.UploadString(Moto.Url + "/moto-api/recorder/start-recording", "");
                try { act(); }
                finally { web.UploadString(Moto.Url + "/moto-api/recorder/stop-recording", ""); }
                return web.DownloadString(Moto.Url + "/moto-api/recorder/download-recording").Split('\n').Where(l => l.Trim() != "").Select(line =>
                {
                    var entry = Newtonsoft.Json.Linq.JObject.Parse(line);
                    string body = (string)entry["body"] ?? "";
                    // Bodies may be stored as Base64 and are decoded first.
                    if ((bool?)entry["body_encoded"] == true)
                        body = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(body));
                    // '+' becomes a space before unescaping, as form encoding requires; entries
                    // without "Action=" are dropped.
                    return Uri.UnescapeDataString(body.Replace('+', ' '));
                }).Where(body => body.Contains("Action=")).ToList();
            }
        }
    }
}
