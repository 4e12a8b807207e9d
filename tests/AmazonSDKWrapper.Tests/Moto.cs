using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AmazonSDKWrapper.Tests
{
    // Starts the AWS stand-in (moto) once for the run on a free port of 127.0.0.1, points the SDK at it
    // through its own settings, and stops it when the run ends.
    public static class Moto
    {
        public static readonly string Url;
        static Process m_server;

        static Moto()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            var start = new ProcessStartInfo("python3", "-c \"import sys; sys.path.append('/usr/lib/python3/dist-packages'); from moto.server import main; main()\" -H 127.0.0.1 -p " + port)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            m_server = Process.Start(start);
            m_server.OutputDataReceived += (s, e) => { };
            m_server.ErrorDataReceived += (s, e) => { };
            m_server.BeginOutputReadLine();
            m_server.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { if (!m_server.HasExited) m_server.Kill(); };
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", Url);
            Environment.SetEnvironmentVariable("AWS_EC2_METADATA_SERVICE_ENDPOINT", Url);
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "testing");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "testing");
            Environment.SetEnvironmentVariable("AmazonRegion", "us-east-1");
            for (int i = 0; ; i++)
            {
                try { Reset(); break; }
                catch (WebException) when (i < 300) { Thread.Sleep(200); }
            }
        }

        // Clears the stand-in's data, so that each test sees only what it makes.
        public static void Reset()
        {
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
            Moto.Reset();
        }

        protected static CAmazonSDKWrapper Connected()
        {
            var wrapper = new CAmazonSDKWrapper();
            Assert.True(wrapper.initialize("tests", "AmazonSDKWrapperTests", 1));
            Assert.True(wrapper.Connect(Region, "testing", "testing"), wrapper.GetLastErrorString());
            return wrapper;
        }
    }
}
