/*
 * Provides what the job tests run against. TaxAuthority starts the stub server as a dotnet process
 * on a free loopback port and waits until it answers. JalnoRelFolder makes a temporary folder
 * holding a copy of the host file, runs the built program there with one packed argument, and
 * reads back Result.txt, the log and the decrypted token file. The assembly attribute runs tests
 * one at a time, so OAUtils' static paths, the IRS_OPENAPI_ADDRESS variable and port 3039 are
 * never used by two tests at once.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using JalnoRel.OAIRSOpenAPIDesktop.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OAIRSOpenAPIDesktop.Tests
{
    /// <summary>
    /// The tax authority's stand-in (stubs/TaxAuthorityStub), started on a free port of 127.0.0.1.
    /// </summary>
    public sealed class TaxAuthority : IDisposable
    {
        private readonly Process _process;
        public string Address { get; }

        public TaxAuthority() : this(600) { }

        internal TaxAuthority(int accessTokenSeconds)
        {
            int port = FreePort();
            Address = $"http://127.0.0.1:{port}";
            // The server takes the port and the access-token lifetime as its two arguments; the
            // default constructor passes 600 seconds.
            _process = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "TaxAuthorityStub.dll"), port.ToString(), accessTokenSeconds.ToString() }
            })!;
            using HttpClient client = new HttpClient();
            // Any HTTP answer, even an error status for "/", ends the wait, since only a failed
            // connection throws; after 100 retries 100 ms apart, about ten seconds, the filter
            // turns false and the exception escapes.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    client.GetAsync(Address).Wait();
                    return;
                }
                catch (AggregateException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a port; the probe is stopped before returning so that
            // the caller can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>
    /// A temporary JalnoRel folder with a copy of stubs/JalnoRel.exe, where the built program runs
    /// as its host starts it: one packed argument, stubs/ (the browser) on PATH.
    /// </summary>
    public sealed class JalnoRelFolder : IDisposable
    {
        public static readonly string StubsFolder = FindStubs();
        public string Folder { get; } = Directory.CreateTempSubdirectory("jalnorel").FullName;

        public JalnoRelFolder(string hostFileText = null)
        {
            string hostFile = Path.Combine(Folder, "JalnoRel.exe");
            File.Copy(Path.Combine(StubsFolder, "JalnoRel.exe"), hostFile);
            // Replaces the copy's content, as the altered-secret test does.
            if (hostFileText != null)
                File.WriteAllText(hostFile, hostFileText);
        }

        private static string FindStubs()
        {
            DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "JalnoRel.exe")))
                folder = folder.Parent!;
            return Path.Combine(folder.FullName, "stubs");
        }

        /// <summary>Runs the program and returns Result.txt: the status and the lines after it.</summary>
        public (int Status, string Text) Run(string parameters, TaxAuthority taxAuthority = null, string address = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "OAIRSOpenAPIDesktop.dll"));
            if (parameters != null)
                start.ArgumentList.Add(parameters);
            start.Environment["PATH"] = StubsFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            start.Environment["IRS_OPENAPI_ADDRESS"] = address ?? taxAuthority?.Address ?? "http://127.0.0.1:1";
            using (Process program = Process.Start(start)!)
            {
                // After 60 seconds the program and its child processes are killed, and the test
                // fails with the parameters in the message.
                if (!program.WaitForExit(60000))
                {
                    program.Kill(true);
                    throw new TimeoutException("The program did not end: " + parameters);
                }
            }
            string[] result = File.ReadAllLines(Path.Combine(Folder, "Result.txt"));
            return (int.Parse(result[0]), string.Join("\n", result.Skip(1)));
        }

        public string Log => File.ReadAllText(Path.Combine(Folder, "JalnoRel_log.txt"));

        /// <summary>The company's token file, decrypted with the key of the host file: its lines.</summary>
        public string[] TokenFile(int companyNumber)
        {
            // OAUtils' paths are static, so they are pointed at this folder and company before the
            // path is built: company 7 gives Folder/JalnoRelIRS7.dat.
            OAUtils.SetLogFilePath(Folder, "tests_log.txt");
            OAUtils.SetJalnoRelFilePath(Folder);
            OAUtils.SetJalnoRelFileDATName(companyNumber);
            using BinaryReader reader = new BinaryReader(File.OpenRead(OAUtils.GetJalnoRelFileDATPath()));
            // ReadString reads the encrypted text as a length-prefixed string; after Decrypt with
            // the key from ConstDef, the text is split into lines on Environment.NewLine.
            return OAUtils.Decrypt(reader.ReadString(), ConstDef.SetPaymentDate(16)).Split(Environment.NewLine);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
