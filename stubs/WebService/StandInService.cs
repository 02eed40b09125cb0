// Stand-in for the vendor's web service behind JsonQuery and ApplicationVersion (power meter and
// BIOS versions), which cannot be reached from here. It serves the routes the library posts to from
// its own data file, service-data.json; every JSON answer is a JSON string whose text is the object.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public class StandInService : IDisposable
    {
        public class Model
        {
            public string Type, Brand, Category;
            [JsonProperty("Model")] public string Name;
            public int Id, Wattage;
        }

        public class Bios
        {
            public int Id;
            public string PartNumber, OS, Version, FileName, Notes;
            public bool IsConfidential;
        }

        public class ServiceData
        {
            public List<Model> Models = new List<Model>();
            public List<Model> Drives = new List<Model>();
            public List<Bios> BiosVersions = new List<Bios>();
        }

        public class Device
        {
            public int id;
            public string type;
            public int quantity;
        }

        /// <summary>
        /// One posted device list, kept under the id that SetPowerMeter answers.
        /// </summary>
        public class Record
        {
            public int Id;
            public string From;
            public bool CpuOverclocking;
            public List<Device> Devices;
            public int TotalWattage;
        }

        private readonly ServiceData _data;
        private readonly string _address;
        private readonly string _pageAddress;
        private readonly HttpListener _listener = new HttpListener();
        public readonly List<Record> Records = new List<Record>();

        /// <summary>
        /// address is the listening prefix, such as http://127.0.0.1:5080/. Result pages are
        /// announced under pageAddress, which is address unless given.
        /// </summary>
        public StandInService(string dataFile, string address, string pageAddress = null)
        {
            _data = JsonConvert.DeserializeObject<ServiceData>(File.ReadAllText(dataFile));
            _address = address;
            _pageAddress = pageAddress ?? address;
            _listener.Prefixes.Add(address);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    answer(context);
                    context.Response.Close();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message);
                    context.Response.Abort();
                }
            }
        }

        private void answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            JObject posted = body.Length > 0 ? JObject.Parse(body) : new JObject();
            object data;
            switch (path.ToLowerInvariant())
            {
                case "/api/powermeter/getbrandsofalldevices":
                    data = _data.Models.GroupBy(m => new { m.Type, m.Brand })
                        .Select(g => new { g.Key.Type, g.Key.Brand, Quantity = g.Count() });
                    break;
                case "/api/powermeter/getgpulist":
                    data = modelsOf("Gpu", (string)posted["brand"]);
                    break;
                case "/api/powermeter/getcpulist":
                    data = modelsOf("Cpu", (string)posted["brand"]);
                    break;
                case "/api/powermeter/getdevicelist":
                    data = _data.Drives;
                    break;
                case "/api/powermeter/setpowermeter":
                    data = keep(posted);
                    break;
                case "/api/powermeter/getpowermeterurl":
                    int id = (int)posted["id"];
                    data = Records.Any(r => r.Id == id) ? _pageAddress + "PowerMeter/" + id : null;
                    break;
                case "/api/application/getversion":
                    writeJson(context, versions(posted));
                    return;
                default:
                    serveFile(context, path);
                    return;
            }
            writeJson(context, new { Data = data });
        }

        private IEnumerable<Model> modelsOf(string type, string brand)
        {
            return _data.Models.Where(m => m.Type == type && m.Brand == brand);
        }

        /// <summary>
        /// Keeps the device list as a new record and gives its id; 0, and nothing kept, when a
        /// device id is not in the data.
        /// </summary>
        private int keep(JObject posted)
        {
            var devices = posted["listDevice"].ToObject<List<Device>>();
            var known = devices.Select(d => type(d.type).FirstOrDefault(m => m.Id == d.id)).ToList();
            if (known.Contains(null))
                return 0;
            lock (Records)
            {
                var record = new Record
                {
                    Id = Records.Count + 1,
                    From = (string)posted["from"],
                    CpuOverclocking = (bool)posted["cpuOverclocking"],
                    Devices = devices,
                    TotalWattage = devices.Zip(known, (d, m) => d.quantity * m.Wattage).Sum(),
                };
                Records.Add(record);
                return record.Id;
            }
        }

        private IEnumerable<Model> type(string deviceType)
        {
            return deviceType == "OtherDevice" ? _data.Drives : _data.Models.Where(m => m.Type == deviceType);
        }

        private object versions(JObject query)
        {
            var found = _data.BiosVersions
                .Where(b => b.PartNumber == (string)query["PartNumber"] && b.OS == (string)query["OS"])
                .OrderByDescending(b => b.Version, StringComparer.Ordinal).ToList();
            if ((bool)query["IsLastVersion"])
                found = found.Take(1).ToList();
            return new
            {
                Data = found.Select(b => new
                {
                    b.IsConfidential, b.Id,
                    Category = (string)query["Category"], Type = (string)query["Type"],
                    b.Version, b.PartNumber, b.Notes, b.OS, b.FileName,
                    Url = _address + "files/" + b.FileName,
                }),
                IsSuccess = found.Count > 0,
                Message = found.Count > 0 ? "OK" : "No version for this card and BIOS type",
                Code = found.Count > 0 ? 200 : 404,
            };
        }

        /// <summary>
        /// A result page, PowerMeter/{id}, or a BIOS package, files/{FileName}: a zip holding the
        /// stand-in flasher.
        /// </summary>
        private void serveFile(HttpListenerContext context, string path)
        {
            string name = path.Substring(path.LastIndexOf('/') + 1);
            byte[] content = null;
            if (path.StartsWith("/PowerMeter/"))
            {
                var record = Records.FirstOrDefault(r => r.Id.ToString() == name);
                if (record != null)
                    content = Encoding.UTF8.GetBytes("Total wattage: " + record.TotalWattage + " W\n");
            }
            else if (path.StartsWith("/files/") && _data.BiosVersions.Any(b => b.FileName == name))
            {
                var memory = new MemoryStream();
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                using (var entry = zip.CreateEntry("Flasher.exe").Open())
                using (var flasher = File.OpenRead(Path.Combine(Path.GetDirectoryName(typeof(StandInService).Assembly.Location), "Flasher.exe")))
                    flasher.CopyTo(entry);
                content = memory.ToArray();
            }
            if (content == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.OutputStream.Write(content, 0, content.Length);
        }

        private static void writeJson(HttpListenerContext context, object answer)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(JsonConvert.SerializeObject(answer)));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// WebService.exe [data file] [address]: serves until it is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            string data = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service-data.json");
            string address = args.Length > 1 ? args[1] : "http://127.0.0.1:5080/";
            using (var service = new StandInService(data, address))
            {
                service.Start();
                Console.WriteLine("Stand-in web service on " + address);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
