/*
 * Loads CPU, GPU and drive catalogues from a web service through one shared instance, and later
 * submits a chosen build to that service. InitializeInfosAsync runs the load in a fixed order. It
 * fetches the brand list first, because the per-brand CPU and GPU requests and the expected model
 * counts come from it. It then loads GPU models, then CPU models, and finally the drive entries
 * whose ids SetPowerMeter needs. Every request goes through jsonPostAsync, which leaves the
 * response body in the shared _info field, so callers clear _info before each call, read it right
 * after, and must not let requests overlap.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Library.Model.ResizableBar
{

    public class JsonQuery : INotifyPropertyChanged
    {
        #region 單例模式
        /// <summary>
        /// Lazy in its default mode builds the single instance on first access to Instance, and
        /// builds it only once even when several threads reach it together; the private constructor
        /// stops other code from making more.
        /// </summary>
        private static readonly Lazy<JsonQuery> _lazyInstance = new Lazy<JsonQuery>(
        () =>
        {
            return new JsonQuery();
        });
        public static JsonQuery Instance
        {
            get
            {
                return _lazyInstance.Value;
            }
        }
        #endregion

        /// <summary>
        /// One model entry as kept in CpuDatas and GpuDatas; infoToInfoDatas fills every property
        /// except Type.
        /// </summary>
        public class InfoData
        {
            public string Type { get; set; }
            public string Brand { get; set; }
            public string Category { get; set; }
            public string Model { get; set; }
            public int Id { get; set; }
            public int Wattage { get; set; }
        }
        #region Post class
        /// <summary>
        /// The Post classes are serialized as request bodies, so their lower-case property names
        /// become the JSON member names sent to the service.
        /// </summary>
        public class PostBrandCategory
        {   
            public string brand { get; set; }
            public string category { get; set; }
        }
        public class PostId
        {
            public int id { get; set; }
        }
        public class PostDeviceList
        {
            public string from { get; set; }
            public bool cpuOverclocking { get; set; }
            public List<Device> listDevice { get; set; }
        }
        public class Device
        {
            public int id { get; set; }
            public string type { get; set;}
            public int quantity { get; set;}
        }
        #endregion 

        /// <summary>
        /// Each request path is apiPowerMeter followed by one of the action names below, for
        /// example /api/PowerMeter/GetCpuList, resolved against the configured service address.
        /// </summary>
        private const string apiPowerMeter = "/api/PowerMeter/";
        private const string apiCpuList = "GetCpuList";
        private const string apiGpuList = "GetGpuList";
        private const string apiDeviceList = "GetDeviceList";
        private const string apiBrands = "GetBrandsOfAllDevices";
        private const string apiSetPowerMeter = "SetPowerMeter";
        private const string apiGetPowerMeterUrl = "GetPowerMeterUrl";

        private bool _isInitialized = false;
        private int _progressValue = 0;
        /// <summary>
        /// Expected model count per brand, taken from the brand list; the per-brand loaders compare
        /// it with the number of models actually received.
        /// </summary>
        private Dictionary<string, int> _cpuBrandModelCount = new Dictionary<string, int>();
        private List<string> _cpuBrands = new List<string>();
        private Dictionary<string, int> _gpuBrandModelCount = new Dictionary<string, int>();
        private List<string> _gpuBrands = new List<string>();
        
        
        /// <summary>
        /// Holds the body of the last successful response from jsonPostAsync; every request shares
        /// it, and a failed request leaves it as it was.
        /// </summary>
        public string _info = "";

        public event PropertyChangedEventHandler PropertyChanged;

        private JsonQuery()
        {
            ProgressValue = 0;
        }

        public bool IsInitialized => _isInitialized;

        public int ProgressValue
        {
            get => _progressValue;
            // The event is raised on every set, even when the value does not change.
            private set
            {
                _progressValue = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(nameof(ProgressValue)));
                }
            }
        }

        /// <summary>
        /// 初始化所有廠牌、商品資訊
        /// </summary>
        public async Task InitializeInfosAsync()
        {
            ProgressValue = 1;
            // Cleared first so that a failed or empty reply shows up as an empty string rather
            // than text left over from an earlier request.
            _info = "";
            string api = apiPowerMeter + apiBrands;
            // A failed request ends the load early: ProgressValue stays where it stopped and
            // IsInitialized keeps its previous value.
            if (await jsonPostAsync(api))
            {
                if (0 < _info.Length)
                    createBrands(_info);
            }
            else
                return;
            ProgressValue = 10;

            #region 初始化GPU資料
            // Brand requests share the 90 points left after the brand list. For example, 3 GPU
            // brands plus 2 CPU brands give 90 / 5 = 18 each, ending at exactly 100. With 4 brands
            // the step is 22, so progress ends at 98 until it is set to 100 below. With no brand
            // there is nothing to share.
            int step = 90 / Math.Max(1, (_gpuBrands?.Count ?? 0) + (_cpuBrands?.Count ?? 0));
            // GPU brands load before CPU brands; each loader returns false only when a request
            // fails, and that stops the rest of the load.
            if (false == await initialGpuInfoAsync(step))
                return;
            #endregion

            #region 初始化CPU資料
            if (false == await initialCpuInfoAsync(step))
                return;
            #endregion

            #region 初始化其他裝置
            _info = "";
            api = apiPowerMeter + apiDeviceList;
            if (await jsonPostAsync(api))
            {
                if (0 < _info.Length)
                    initialDevice(_info);
            }
            else
                return;
            #endregion
            ProgressValue = 100;
            // The load counts as initialized only when at least one brand of each kind delivered
            // models; the drive ids alone are not enough.
            _isInitialized = CpuDatas?.Count > 0 && GpuDatas?.Count > 0;
        }

        /// <summary>
        /// 初始化Cpu資料
        /// </summary>
        private async Task<bool> initialCpuInfoAsync(int step)
        {
            int err = 0;
            // A fresh dictionary on each run, so brands from an earlier load do not remain.
            CpuDatas = new Dictionary<string, List<InfoData>>();
            string api = apiPowerMeter + apiCpuList;
            for (int i = 0; i < _cpuBrands.Count; i++)
            {
                _info = "";
                string brand = _cpuBrands[i];
                string brandJson = brandToJson(brand);
                if (await jsonPostAsync(api, brandJson))
                {
                    // A brand whose reply is empty or has no models is left out of CpuDatas, yet
                    // progress still moves on by one step.
                    if (0 < _info.Length &&
                        infoToInfoDatas(_info, out List<InfoData> infoDatas))
                    {
                        CpuDatas.Add(brand, infoDatas);
                        // The lookup finds the brand because it came from the same createBrands
                        // run; a brand name listed twice would make the Add above throw.
                        if (infoDatas.Count != _cpuBrandModelCount[brand])
                            ++err;
                    }
                }
                else
                    return false;
                ProgressValue += step;
            }
            return true;
        }
        /// <summary>
        /// 初始化Gpu資料
        /// </summary>
        private async Task<bool> initialGpuInfoAsync(int step)
        {
            // Mirrors initialCpuInfoAsync with the GPU list, endpoint and counts, and follows the
            // same skip and progress rules.
            int err = 0;
            GpuDatas = new Dictionary<string, List<InfoData>>();
            string api = apiPowerMeter + apiGpuList;
            for (int i = 0; i < _gpuBrands.Count; i++)
            {
                _info = "";
                string brand = _gpuBrands[i];
                string brandJson = brandToJson(brand);
                if (await jsonPostAsync(api, brandJson))
                {
                    if (0 < _info.Length &&
                        infoToInfoDatas(_info, out var infoDatas))
                    {
                        GpuDatas.Add(brand, infoDatas);
                        if (infoDatas.Count != _gpuBrandModelCount[brand])
                            ++err;
                    }
                }
                else
                    return false;
                ProgressValue += step;
            }
            return true;
        }

        public List<string> CpuBrands => _cpuBrands;
        public List<string> GpuBrands => _gpuBrands;
        private void createBrands(string info)
        {
            // All four collections are emptied so that a repeated initialization rebuilds them
            // from the new reply only.
            _cpuBrands.Clear();
            _gpuBrands.Clear();
            _cpuBrandModelCount.Clear();
            _gpuBrandModelCount.Clear();
            // The body is parsed twice: first as a JSON string, then the text of that string is
            // parsed as an object whose Data array holds one entry per brand with Type, Brand and
            // Quantity.
            dynamic jo = JObject.Parse(JsonConvert.DeserializeObject<dynamic>(info));
            int count = jo.Data.Count;
            for (int i = 0; i < count; ++i)
            {
                string category = jo.Data[i].Type;
                string brand = jo.Data[i].Brand;
                int quantity = jo.Data[i].Quantity;
                // Entries with any Type other than Cpu or Gpu are ignored here; the drives come
                // from the separate device list.
                if (category == "Cpu")
                {
                    _cpuBrands.Add(brand);
                    _cpuBrandModelCount.Add(brand, quantity);
                }
                else if (category == "Gpu")
                {
                    _gpuBrands.Add(brand);
                    _gpuBrandModelCount.Add(brand, quantity);
                }
            }
        }

        private string brandToJson(string brand)
        {
            // Only the brand narrows the request; category is always sent empty, giving for
            // example {"brand":"B","category":""}.
            PostBrandCategory postBrandCategory = new PostBrandCategory()
            {
                brand = brand,
                category = ""
            };
            return JsonConvert.SerializeObject(postBrandCategory);
        }

        public Dictionary<string, List<InfoData>> CpuDatas { get; private set; }
        public Dictionary<string, List<InfoData>> GpuDatas { get; private set; }
        private bool infoToInfoDatas(string info, out List<InfoData> infoDatas)
        {
            infoDatas = new List<InfoData>();
            // Uses the same double parse as createBrands; each Data entry becomes one InfoData.
            dynamic jo = JObject.Parse(JsonConvert.DeserializeObject<dynamic>(info));
            int count = jo.Data.Count;
            for (int i = 0; i < count; ++i)
            {
                int Id = jo.Data[i].Id;
                string Model = jo.Data[i].Model;
                int Wattage = jo.Data[i].Wattage;
                string brand = jo.Data[i].Brand;
                string category = jo.Data[i].Category;
                // An empty category becomes Others; a missing one stays null.
                if (category == "") category = "Others";
                InfoData infoData = new InfoData()
                {
                    Brand = brand,
                    Category = category,
                    Model = Model,
                    Id = Id,
                    Wattage = Wattage
                };
                infoDatas.Add(infoData);
            }

            // Returning false for an empty Data array lets the callers skip the brand instead of
            // storing an empty list.
            if (0 < infoDatas.Count)
                return true;
            return false;
        }
        public int HddId { get; private set; }
        public int SsdId { get; private set; }
        private void initialDevice(string info)
        {
            // Only entries whose Model is exactly Mechanical Drive or SSD Drive are used, and a
            // later match overwrites an earlier one. If one of them is absent, its id keeps its
            // earlier value, which is 0 on the first load.
            dynamic jo = JObject.Parse(JsonConvert.DeserializeObject<dynamic>(info));
            int count = jo.Data.Count;
            for (int i = 0; i < count; ++i)
            {
                string model = jo.Data[i].Model;
                int id = jo.Data[i].Id;
                if (model.Equals("Mechanical Drive"))
                    HddId = id;
                else if (model.Equals("SSD Drive"))
                    SsdId = id;
            }
        }

        public async Task<bool> jsonPostAsync(string api, string postData = null)
        {
            // Sends one POST and reports success. On a success status the body goes into _info. An
            // error status or any exception, including one from a bad service address, yields
            // false and leaves _info unchanged.
            bool bOK = false;
            // This sets TLS 1.2 as the protocol for the whole process, not only for this client.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            HttpClient client = new HttpClient();
            try
            {
                client.BaseAddress = new Uri(Properties.Settings.Default.ServiceAddress);
                HttpRequestMessage request = new HttpRequestMessage();

                request.Method = HttpMethod.Post;
                // HttpClient combines this relative path with BaseAddress when the request is
                // sent.
                request.RequestUri = new Uri(api, UriKind.Relative);
                request.Headers.Add("clientKey", "YOUR_CLIENT_KEY");
                request.Headers.Add("token", "*");
                // Without postData the request goes out with no body, as it does for the brand and
                // device lists.
                if(postData != null)
                {
                    request.Content = new StringContent(postData, System.Text.Encoding.UTF8, "application/json");
                }

                HttpResponseMessage response = await client.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    _info = await response.Content.ReadAsStringAsync();
                    bOK = true;
                }
            }
            catch (Exception)
            {
            }
            client.Dispose();
            return bOK;
        }

        public async Task<bool> SetPowerMeter(
            int cpuId, int gpuId, int gpuAmount,
            int hddAmount, int ssdAmount,
            bool isCpuOC)
        {
            // Submits a build in two requests: SetPowerMeter answers with an id in Data, and
            // GetPowerMeterUrl turns that id into a link to open. Four entries are always sent,
            // even with a quantity of 0. For example, gpuAmount 2, hddAmount 1 and ssdAmount 0
            // give CPU 1, GPU 2, HDD 1, SSD 0. The HDD and SSD ids come from initialDevice.
            List<Device> devices = new List<Device>();
            Device cpu = new Device()
            {
                id = cpuId,
                type = "Cpu",
                quantity = 1
            };
            devices.Add(cpu);
            Device gpu = new Device()
            {
                id = gpuId,
                type = "Gpu",
                quantity = gpuAmount
            };
            devices.Add(gpu);
            Device hdd = new Device()
            {
                id = HddId,
                type = "OtherDevice",
                quantity = hddAmount
            };
            devices.Add(hdd);
            Device ssd = new Device()
            {
                id = SsdId,
                type = "OtherDevice",
                quantity = ssdAmount
            };
            devices.Add(ssd);
            PostDeviceList pdl = new PostDeviceList()
            {
                from = "PX1",
                cpuOverclocking = isCpuOC,
                listDevice = devices
            };
            string json = JsonConvert.SerializeObject(pdl);
            string api = apiPowerMeter + apiSetPowerMeter;
            if(await jsonPostAsync(api, json))
            {
                dynamic jo = JObject.Parse(JsonConvert.DeserializeObject<dynamic>(_info));
                // A Data value of 0 ends the call with false, and no link is requested.
                if (jo.Data == 0)
                    return false;
                PostId pid = new PostId();
                pid.id = jo.Data;
                json = JsonConvert.SerializeObject(pid);
                api = apiPowerMeter + apiGetPowerMeterUrl;
                if(await jsonPostAsync(api, json))
                {
                    jo = JObject.Parse(JsonConvert.DeserializeObject<dynamic>(_info));
                    
                    if (jo.Data == null)
                        return false;
                    else
                    {
                        string url = jo.Data;
                        Uri uri;
                        // The link is opened only when it is an absolute http or https address;
                        // anything else returns false without starting a process.
                        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                            return false;
                        Process.Start(url);
                        return true;
                    }
                }
            }
            // Reached when either request fails.
            return false;
        }
    }
}
