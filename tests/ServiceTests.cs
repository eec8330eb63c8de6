/*
 * Runs the built program as a separate Mono process, from a copy of its folder and with a
 * temporary data folder, and checks its behaviour through the files it leaves: the log, the
 * loopback-exempt list and the child-service XML. ServiceProcess lays out the folders, starts the
 * process, polls for expected states and stops it with Enter, falling back to Kill. Each test
 * builds its own ServiceProcess, so no state is shared between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ModernAppService.Tests
{
    // The program started as its own process under the service's name, from a copy of its folder,
    // with the local application data (Packages, the loopback-exempt list) in a temporary folder.
    class ServiceProcess : IDisposable
    {
        /// <summary>
        /// A SID already in the exempt list before start; the first test requires it to stay there,
        /// first, after the service adds its own entries.
        /// </summary>
        public const string OldSid = "S-1-15-2-1-2-3-4-5-6-7";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ServiceTests-" + Guid.NewGuid().ToString("N"));
        private Process process;

        public ServiceProcess(params string[] packages)
        {
            Directory.CreateDirectory(ProgramFolder);
            // File.Copy throws if any of these four is missing from the test output folder, so the
            // process can only start with all of them.
            foreach (string file in new[] { "QuavilorSystemService.exe", "QuavilorSystemService.exe.config", "ModernAppService.Stubs.dll", "libFirewallAPI.so" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(ProgramFolder, file));
            }
            foreach (string package in packages)
            {
                Directory.CreateDirectory(Path.Combine(PackagesFolder, package));
            }
            // Makes sure the Packages folder exists even when no package was given, since the
            // service is expected to watch it from the start.
            Directory.CreateDirectory(PackagesFolder);
        }

        public string ProgramFolder { get { return Path.Combine(Root, "program"); } }
        public string PackagesFolder { get { return Path.Combine(Root, "data", "Packages"); } }
        public string ExemptFile { get { return Path.Combine(Root, "data", "LoopbackExempt.txt"); } }
        public string XmlFile { get { return Path.Combine(ProgramFolder, "LoopBackService", "ChildServices_Service.xml"); } }
        public string Log { get { return ReadShared(Path.Combine(ProgramFolder, "QuavilorSystemService.log")); } }
        /// <summary>
        /// Missing or empty file gives an empty array; "A\nB\n" gives two entries, the trailing
        /// empty one dropped.
        /// </summary>
        public string[] Exempt { get { return ReadShared(ExemptFile).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); } }

        private static string ReadShared(string path)
        {
            if (!File.Exists(path))
                return string.Empty;
            // FileShare.ReadWrite lets the read go on while the service still has the file open
            // for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public void Start()
        {
            var info = new ProcessStartInfo("mono", "QuavilorSystemService.exe")
            {
                WorkingDirectory = ProgramFolder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Mono takes LocalApplicationData from XDG_DATA_HOME, so the service's Packages folder
            // and LoopbackExempt.txt land under Root/data.
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "data");
            // MONO_IOMAP=all makes Mono match paths case-insensitively and accept backslashes, as
            // the Windows-style paths need.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(info);
            // This log line marks the end of StartService, so tests can check start-up results
            // right after Start returns.
            WaitFor(() => Log.Contains("MainService - StartService - Out"));
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls at most 150 times, 100 ms apart, about 15 s in all.
            for (int i = 0; i < 150 && !condition(); i++)
                Thread.Sleep(100);
            // The condition is checked once more so one that turned true during the last sleep
            // still passes.
            Assert.True(condition());
        }

        public bool PressEnter()
        {
            // Enter lets Main stop the service and exit; false comes back if the process is still
            // running after 15 s.
            process.StandardInput.WriteLine();
            return process.WaitForExit(15000);
        }

        public void Dispose()
        {
            // Enter first, for an orderly stop; Kill only if the process has not exited 15 s
            // later. Deleting Root afterwards finds no files held open by it.
            if (process != null && !process.HasExited && !PressEnter())
                process.Kill();
            Directory.Delete(Root, true);
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void AtStart_WatchesPackages_AndExemptsThePublishersApps_KeepingThoseExempt()
        {
            // Two packages of different publishers; only the one sharing the suffix of
            // App_wyx1vj98g3asy is expected to be exempted.
            using (var service = new ServiceProcess("App_wyx1vj98g3asy", "Other_8wekyb3d8bbwe"))
            {
                File.WriteAllText(service.ExemptFile, ServiceProcess.OldSid + "\n");
                service.Start();
                // Exemption runs after start-up finishes, so the test waits for its success line
                // before reading the list.
                ServiceProcess.WaitFor(() => service.Log.Contains("NetworkIsolationSetAppContainerConfig - Success"));

                Assert.Contains("Start watching = " + service.PackagesFolder, service.Log);
                // Two entries: the old SID kept first, and one new app-container SID for App only,
                // so Other was not added.
                Assert.Equal(2, service.Exempt.Length);
                Assert.Equal(ServiceProcess.OldSid, service.Exempt[0]);
                Assert.StartsWith("S-1-15-2-", service.Exempt[1]);
            }
        }

        [Fact]
        public void ANewPackageFolderOfThePublisher_IsExempt_OneOfAnotherPublisherIsNot()
        {
            using (var service = new ServiceProcess())
            {
                service.Start();
                // With no packages the list file is still written, and empty.
                ServiceProcess.WaitFor(() => File.Exists(service.ExemptFile));
                Assert.Empty(service.Exempt);

                Directory.CreateDirectory(Path.Combine(service.PackagesFolder, "Other_8wekyb3d8bbwe"));
                Directory.CreateDirectory(Path.Combine(service.PackagesFolder, "New_wyx1vj98g3asy"));
                // Waiting for the log line of Other as well as for an entry means Other has been
                // handled, so Single proves it was skipped, not merely not reached yet.
                ServiceProcess.WaitFor(() => service.Exempt.Length > 0 && service.Log.Contains("watcher_Created - Other_8wekyb3d8bbwe"));

                Assert.Single(service.Exempt);
            }
        }

        [Fact]
        public void AtStart_AnAutoRunServiceIsTried_WhenItsPackageIsInstalled_AndDroppedWhenNot()
        {
            using (var service = new ServiceProcess("Present_wyx1vj98g3asy"))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(service.XmlFile));
                // Two AutoRun entries, and only Present has a package folder installed.
                File.WriteAllText(service.XmlFile, "<ArrayOfChildServiceInfo>" + string.Concat(new[] { "Present", "Gone" }.Select(name =>
                    "<ChildServiceInfo><ServiceName>" + name + "</ServiceName><InterfaceName>I" + name + "</InterfaceName><ClassName>" + name +
                    "</ClassName><PackageFamilyName>" + name + "_wyx1vj98g3asy</PackageFamilyName><Version>1</Version><RunType>AutoRun</RunType></ChildServiceInfo>")) +
                    "</ArrayOfChildServiceInfo>");
                service.Start();

                // Start waits for the end of StartService, so the attempt is already logged; no
                // file was uploaded, so only the attempt is checked, not its success.
                Assert.Contains("StartService - serviceName = Present, version = 1", service.Log);
                string xml = File.ReadAllText(service.XmlFile);
                Assert.Contains("<ServiceName>Present</ServiceName>", xml);
                // The entry whose package is not installed has been removed from the rewritten
                // XML.
                Assert.DoesNotContain("Gone", xml);
            }
        }

        [Fact]
        public void AtStart_AnUnreadableXml_IsDropped()
        {
            using (var service = new ServiceProcess())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(service.XmlFile));
                // The XML is cut off inside an element, so it cannot be parsed.
                File.WriteAllText(service.XmlFile, "<ArrayOfChildServiceInfo><ChildServiceInfo>");
                service.Start();

                Assert.Contains("DataManager - Load - Exception", service.Log);
                // The unreadable file is deleted, not kept for a later start.
                Assert.False(File.Exists(service.XmlFile));
            }
        }

        [Fact]
        public void Enter_StopsTheWatcherAndClosesTheHost()
        {
            using (var service = new ServiceProcess())
            {
                service.Start();

                // Enter must end the process within 15 s, having stopped the watcher and closed
                // the host.
                Assert.True(service.PressEnter());
                Assert.Contains("PackageWatcher - Stop", service.Log);
                Assert.Contains("MainService _serviceHost_Closed", service.Log);
            }
        }
    }
}
