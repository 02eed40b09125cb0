using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Library.Model.ResizableBar;
using Library.Properties;
using StandIn;
using Xunit;

namespace Library.Tests
{
    /// <summary>
    /// IClassFixture creates one Service for all tests in this class and disposes it after the last
    /// one.
    /// </summary>
    public class ServiceTests : IClassFixture<ServiceTests.Service>
    {
        public class Service : IDisposable
        {
            public readonly string Address = FreeAddress();
            public readonly StandInService StandIn;

            public Service()
            {
                StandIn = Start(Address);
            }

            public void Dispose() => StandIn.Dispose();
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port; the listener is stopped at once so that
        /// the service can bind that port.
        /// </summary>
        private static string FreeAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        private static StandInService Start(string address, string pageAddress = null)
        {
            var service = new StandInService(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service-data.json"), address, pageAddress);
            service.Start();
            return service;
        }

        private readonly Service service;
        private readonly JsonQuery query = JsonQuery.Instance;

        public ServiceTests(Service service)
        {
            this.service = service;
            // Settings.Default is shared by the whole process, so this reset keeps one test's
            // change of address from reaching the next test.
            Settings.Default["ServiceAddress"] = service.Address;
        }

        [Fact]
        public async Task InitializeInfosLoadsBrandsModelsAndDrives()
        {
            await query.InitializeInfosAsync();

            // A full load ends with progress at 100; the brand and model values below come from
            // service-data.json.
            Assert.Equal(100, query.ProgressValue);
            Assert.True(query.IsInitialized);
            Assert.Equal(new[] { "NVIDIA", "AMD" }, query.GpuBrands);
            Assert.Equal(new[] { "Intel", "AMD" }, query.CpuBrands);
            Assert.Equal(new[] { "GeForce RTX 3080 Ti", "GeForce RTX 3070", "TITAN RTX" }, query.GpuDatas["NVIDIA"].Select(m => m.Model));
            // Models keep the service's order, and TITAN RTX falls into the "Others" category.
            Assert.Equal(new[] { "GeForce RTX 30", "GeForce RTX 30", "Others" }, query.GpuDatas["NVIDIA"].Select(m => m.Category));
            Assert.Equal(401, query.CpuDatas["AMD"].Single().Id);
            Assert.Equal(142, query.CpuDatas["AMD"].Single().Wattage);
            Assert.Equal(901, query.HddId);
            Assert.Equal(902, query.SsdId);
        }

        [Fact]
        public async Task AServiceListingNoBrandGivesNoModelsButItsDrives()
        {
            // The data file lists only drives and no brands.
            string data = Path.GetTempFileName();
            File.WriteAllText(data, "{ \"Drives\": [ { \"Model\": \"SSD Drive\", \"Id\": 903 } ] }");
            string address = FreeAddress();
            using (var noBrands = new StandInService(data, address))
            {
                noBrands.Start();
                Settings.Default["ServiceAddress"] = address;
                await query.InitializeInfosAsync();
            }
            File.Delete(data);

            Assert.Equal(100, query.ProgressValue);
            // Without brands, loading still reaches 100 but IsInitialized stays false, while the
            // drive id (SSD 903) is still read.
            Assert.False(query.IsInitialized);
            Assert.Empty(query.GpuBrands);
            Assert.Empty(query.CpuDatas);
            Assert.Equal(903, query.SsdId);
        }

        [Fact]
        public async Task ARequestReturnsToItsCallerWhileTheServiceIsAnswering()
        {
            string address = FreeAddress();
            // A bare HttpListener stands in for the service here, so that the test controls when
            // the answer is sent.
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            var answer = new TaskCompletionSource<bool>();
            var served = Task.Run(async () =>
            {
                var context = listener.GetContext();
                // The handler holds the response until the test signals, or for at most 5 seconds.
                await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(5)));
                var body = Encoding.UTF8.GetBytes("\"{}\"");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            Settings.Default["ServiceAddress"] = address;

            var post = query.jsonPostAsync("/api/PowerMeter/GetDeviceList");
            // The post must return an unfinished task while the server is still holding its
            // answer, so the caller is not blocked.
            Assert.False(post.IsCompleted);
            answer.SetResult(true);
            Assert.True(await post);
            // The raw response body is kept in _info.
            Assert.Equal("\"{}\"", query._info);
            await served;
            listener.Close();
        }

        [Fact]
        public async Task SetPowerMeterPostsTheDevicesThenOpensTheResultPage()
        {
            await query.InitializeInfosAsync();

            // Mono opens no URL here: Process.Start(url), the last step, throws.
            await Assert.ThrowsAsync<Win32Exception>(() => query.SetPowerMeter(301, 101, 2, 1, 3, true));

            var record = service.StandIn.Records.Last();
            Assert.True(record.CpuOverclocking);
            Assert.Equal(new[] { "301 Cpu 1", "101 Gpu 2", "901 OtherDevice 1", "902 OtherDevice 3" },
                record.Devices.Select(d => d.id + " " + d.type + " " + d.quantity));
            // Worked total: CPU 301 at 241, plus two GPU 101 at 350 each, plus one HDD 901 at 9,
            // plus three SSD 902 at 4 each, gives 241 + 700 + 9 + 12 = 962.
            Assert.Equal(241 + 2 * 350 + 9 + 3 * 4, record.TotalWattage);
        }

        [Fact]
        public async Task SetPowerMeterStopsOnAZeroAnswerOrAResultUrlThatIsNotHttp()
        {
            await query.InitializeInfosAsync();
            int records = service.StandIn.Records.Count;
            // With CPU id 999 the call returns false and the record count is unchanged, so nothing
            // was posted.
            Assert.False(await query.SetPowerMeter(999, 101, 1, 0, 0, false));
            Assert.Equal(records, service.StandIn.Records.Count);

            string address = FreeAddress();
            using (var ftpPages = Start(address, "ftp://127.0.0.1/"))
            {
                Settings.Default["ServiceAddress"] = address;
                Assert.False(await query.SetPowerMeter(301, 101, 1, 0, 0, false));
                // Exactly one record shows that the devices were posted before the ftp result URL
                // made the call return false.
                Assert.Single(ftpPages.Records);
            }
        }

        [Fact]
        public async Task GetVersionListsTheNewestBiosOfTheCardOrAll()
        {
            // With the default third argument only the newest BIOS is returned; passing false
            // returns all of them, newest first.
            var newest = await new ApplicationVersion().GetVersion(14488, "Normal");
            var all = await new ApplicationVersion().GetVersion(14488, "Normal", false);

            Assert.True(newest.IsSuccess);
            Assert.Equal("3898", newest.Data.Single().PartNumber);
            Assert.Equal("94.02.42.C0.0A", newest.Data.Single().Version);
            Assert.Equal(new[] { "94.02.42.C0.0A", "94.02.42.C0.04" }, all.Data.Select(v => v.Version));
        }

        [Fact]
        public async Task DownloadAndExecuteRunsTheFlasherInThePackage()
        {
            var application = new ApplicationVersion();
            var bios = (await application.GetVersion(14488, "OC")).Data.Single();
            var exitCode = new TaskCompletionSource<int>();

            Assert.True(await application.DownloadAndExecute(bios.FileName, bios.Url, bios.IsConfidential, code => exitCode.TrySetResult(code)));

            Assert.Same(exitCode.Task, await Task.WhenAny(exitCode.Task, Task.Delay(TimeSpan.FromSeconds(60))));
            Assert.Equal(3, await exitCode.Task);
            // The package is unpacked into the temp folder's px1 subfolder, and the downloaded
            // file is removed afterwards.
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "px1", "Flasher.exe")));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), bios.FileName)));
        }

        [Fact]
        public async Task DownloadOfAPackageWithNoProgramFails()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "no flasher");
            string package = folder + ".zip";
            ZipFile.CreateFromDirectory(folder, package);
            Directory.Delete(folder, true);

            // A local zip holding only a readme, reached through a file URI, must make the call
            // return false.
            Assert.False(await new ApplicationVersion().DownloadAndExecute("bios-readme.zip", new Uri(package).AbsoluteUri, false));
            File.Delete(package);
        }

        [Fact]
        public async Task DownloadRefusesAFileNameOutsideTheTempFolder()
        {
            var bios = (await new ApplicationVersion().GetVersion(14488, "OC")).Data.Single();

            // A relative name that climbs out of the temp folder must be refused, with nothing
            // written outside it.
            Assert.False(await new ApplicationVersion().DownloadAndExecute("../escape.zip", bios.Url, false));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "..", "escape.zip")));
        }

        [Fact]
        public async Task NothingIsLoadedFromAServiceThatDoesNotAnswer()
        {
            // A fresh free port has nothing listening on it, so every request fails.
            Settings.Default["ServiceAddress"] = FreeAddress();

            Assert.Null(await new ApplicationVersion().GetVersion(14488, "Normal"));
            await query.InitializeInfosAsync();
            // When the service does not answer, progress stops at 1 instead of reaching 100.
            Assert.Equal(1, query.ProgressValue);
        }
    }
}
