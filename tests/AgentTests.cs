/*
 * Tests the agent's WCF contract end to end. One AgentFixture per test class starts MainService
 * inside the test process, with a temporary data folder and a seeded child-service XML, and the
 * tests call it through a net.tcp channel. Because every test shares that one agent and its
 * folder, each uses its own service name; the fixture removes everything once the class has run.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using ModernAppService.Loopback;
using Xunit;

namespace ModernAppService.Tests
{
    // The agent as the program runs it (the test host's process name selects the agent mode),
    // with its local application data in a temporary folder, called over net.tcp.
    public class AgentFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps concurrent or leftover runs from sharing a folder.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "AgentTests-" + Guid.NewGuid().ToString("N"));
        public readonly IServiceHosting Client;
        private readonly MainService mainService = new MainService();
        private readonly ChannelFactory<IServiceHosting> factory;

        public AgentFixture()
        {
            Directory.CreateDirectory(Path.Combine(DataFolder, "LoopBackService"));
            // Seeds one Manual service, "Held" at version 3, which AServiceHeldInTheXml expects
            // the agent to have loaded at start.
            File.WriteAllText(Path.Combine(DataFolder, "LoopBackService", "ChildServices_Agent.xml"),
                "<ArrayOfChildServiceInfo><ChildServiceInfo><ServiceName>Held</ServiceName><InterfaceName>IHeld</InterfaceName>" +
                "<ClassName>Held</ClassName><PackageFamilyName>Held_wyx1vj98g3asy</PackageFamilyName><Version>3</Version>" +
                "<RunType>Manual</RunType></ChildServiceInfo></ArrayOfChildServiceInfo>");
            // The variable is process-wide and is set before StartService so that the agent,
            // running in this same process, resolves its local application data, and so the seeded
            // XML, to DataFolder; Mono maps LocalApplicationData to XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            mainService.StartService();
            Assert.True(mainService.IsStarted);
            // Security off and the address must match the agent's endpoint, or every call fails.
            factory = new ChannelFactory<IServiceHosting>(new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:9080/ServiceHosting");
            Client = factory.CreateChannel();
        }

        public string ServiceFolder(string serviceName, int version)
        {
            return Path.Combine(DataFolder, "LoopBackService", serviceName, version.ToString());
        }

        public void Dispose()
        {
            // Abort tears the channel down without waiting, and unlike Close it does not throw
            // when a test has left the channel faulted.
            factory.Abort();
            mainService.StopService();
            // Deleted only after StopService, so the agent is no longer writing into the folder.
            Directory.Delete(DataFolder, true);
        }
    }

    /// <summary>
    /// xUnit gives no order between these tests, so none may depend on another's uploads; distinct
    /// names such as Sent, WithDll and MadeHere keep their folders apart.
    /// </summary>
    public class AgentTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture agent;

        public AgentTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        // A file in the format RSADecrypt reads: blocks of a 4-byte length and that many bytes.
        private static byte[] MakeSecFile()
        {
            byte[] block = Enumerable.Range(1, 64).Select(i => (byte)i).ToArray();
            // For example the 64 bytes 1..64 follow their length, on a little-endian machine 40 00
            // 00 00, giving a 68-byte file.
            return BitConverter.GetBytes(block.Length).Concat(block).ToArray();
        }

        [Fact]
        public void SendServiceFile_StoresTheFileOnce_AndRefusesAnInvalidName()
        {
            byte[] file = MakeSecFile();

            ServiceResult result = agent.Client.SendServiceFile("Sent", 1, file);
            Assert.Equal(ServiceResultType.Success, result.ResultType);
            // The upload is stored byte for byte as <name>.sec under
            // <data>/LoopBackService/<name>/<version>.
            Assert.Equal(file, File.ReadAllBytes(Path.Combine(agent.ServiceFolder("Sent", 1), "Sent.sec")));

            result = agent.Client.SendServiceFile("Sent", 1, file);
            // A second upload of the same name and version is refused with this message.
            Assert.Equal("The service file is exist.", result.ErrorMessage);

            // Combining ".." with version 1 would put the service folder at <data>/1, outside
            // LoopBackService.
            Assert.Equal(ServiceResultType.Failed, agent.Client.SendServiceFile("..", 1, file).ResultType);

            // A file where the service's folder must go: nothing can be saved, and that is no success.
            File.WriteAllText(Path.Combine(agent.DataFolder, "LoopBackService", "Blocked"), "");
            // The file named Blocked keeps the folder Blocked/1 from being created, so the save
            // cannot succeed.
            Assert.Equal(ServiceResultType.Failed, agent.Client.SendServiceFile("Blocked", 1, file).ResultType);
        }

        [Fact]
        public void TheAgent_ListensOnTheLoopbackAddress_NotOnEveryAddressOfTheMachine()
        {
            // 127.0.0.2 stands for any other address of this machine.
            using (var other = new TcpClient())
            {
                Assert.Throws<SocketException>(() => other.Connect("127.0.0.2", 9080));
            }
        }

        [Fact]
        public void SendServiceFileEx_WithSaveDll_WritesTheDecryptedDllBesideIt()
        {
            ServiceResult result = agent.Client.SendServiceFileEx("WithDll", 2, MakeSecFile(), true);

            Assert.Equal(ServiceResultType.Success, result.ResultType);
            Assert.True(File.Exists(Path.Combine(agent.ServiceFolder("WithDll", 2), "WithDll.sec")));
            // Only existence and non-empty content are checked, not what the decrypted bytes are.
            Assert.NotEmpty(File.ReadAllBytes(Path.Combine(agent.ServiceFolder("WithDll", 2), "WithDll.dll")));
        }

        [Fact]
        public void StartService_FailsWithoutAFile_AndWithAFileNotEncryptedByTheMaker()
        {
            // Nothing was ever uploaded under this name.
            ServiceResult result = agent.Client.StartService("Missing", "IMissing", "Missing", "Missing_wyx1vj98g3asy", 1, ServiceRunType.Manual);
            Assert.Equal(ServiceResultType.Failed, result.ResultType);
            Assert.Equal("Service is not exist.", result.ErrorMessage);

            agent.Client.SendServiceFile("MadeHere", 1, MakeSecFile());
            // The uploaded file holds plain length-prefixed bytes, not output of the expected
            // encryption, so starting it fails even with AutoRun.
            result = agent.Client.StartService("MadeHere", "IMadeHere", "MadeHere", "MadeHere_wyx1vj98g3asy", 1, ServiceRunType.AutoRun);
            Assert.Equal(ServiceResultType.Failed, result.ResultType);
            // A failed start must leave no running entry behind.
            Assert.False(agent.Client.IsServiceStarted("MadeHere"));
        }

        [Fact]
        public void StopService_OfAnUnknownName_IsNotRunning()
        {
            Assert.Equal("The service is not running.", agent.Client.StopService("Unknown").ErrorMessage);
        }

        [Fact]
        public void AServiceHeldInTheXml_IsNotStarted_AndHasItsVersion()
        {
            Assert.False(agent.Client.IsServiceStarted("Held"));
            Assert.True(agent.Client.IsSameVersion("Held", 3));
            // The version check is exact: the held 3 matches, 4 does not.
            Assert.False(agent.Client.IsSameVersion("Held", 4));
        }
    }
}
