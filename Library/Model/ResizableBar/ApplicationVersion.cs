/*
 * Asks a web service for BIOS versions of a video card and runs a downloaded BIOS installer.
 * GetVersion serializes a query, posts it through the base class's _query and parses the reply
 * into BIOSVersions. DownloadAndExecute fetches a file into the temp folder and unpacks it when it
 * is a zip. It then starts the executable and, once the process exits, reports its exit code
 * through a callback.
 */
using Library.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Library.Model.ResizableBar
{
    /// <summary>
    /// Sent as the JSON body of the version request; the ApplicationVersion constructor fixes
    /// Category and Type.
    /// </summary>
    public class ApplicationVersionQuery
    {
        public string Category { get; set; }
        public string Type { get; set; }
        public string PartNumber { get; set; }
        public string OS { get; set; }
        public bool IsLastVersion { get; set; }
    }

    public class BIOSVersion
    {
        public bool IsConfidential { get; set; }
        public int Id { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public string PartNumber { get; set; }
        public string Notes { get; set; }
        public string OS { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Reply envelope, where Data lists the matching BIOS entries.
    /// </summary>
    public class BIOSVersions
    {
        public List<BIOSVersion> Data { get; set; }
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public int Code { get; set; }
    }

    public class ApplicationVersion : JsonQueryBase
    {
        private ApplicationVersionQuery _applicationVersionQuery;
        private Process _biosProcess;
        private Action<int> _completedCallback;

        public ApplicationVersion()
        {
            _applicationVersionQuery = new ApplicationVersionQuery()
            {
                Category = "Video Cards",
                Type = "BIOS",
            };
        }

        /// <summary>
        /// Every call changes the one shared query object, so overlapping calls on one instance can
        /// post each other's fields.
        /// </summary>
        public async Task<BIOSVersions> GetVersion(UInt16 ssid, string biosType, bool lastVersion = true)
        {
            // The SSID becomes four uppercase hex digits: 0x1A2B gives "1A2B" and 10 gives "000A".
            _applicationVersionQuery.PartNumber = ssid.ToString("X4");
            _applicationVersionQuery.OS = biosType;
            _applicationVersionQuery.IsLastVersion = lastVersion;

            string serviceUrlPath = "/API/Application/GetVersion";
            string queryDataJsonText = JsonConvert.SerializeObject(_applicationVersionQuery);
            bool isSucceeded = await this._query.jsonPostAsync(serviceUrlPath, queryDataJsonText);
            BIOSVersions biosVersions = null;
            // Returns null when the post fails or the reply is empty.
            if (isSucceeded && this._query._info.Length > 0)
            {
                this.infoToInfoDatas(this._query._info, out biosVersions);
            }
            return biosVersions;
        }

        public async Task<bool> DownloadAndExecute(string filename, string url, bool isConfidential, Action<int> completedCallback = null)
        {
            // The callback is kept in a field, so a later call replaces the one the earlier
            // process would report to.
            this._completedCallback = completedCallback;

            bool result = false;
            string tmpPath = Path.GetTempPath();
            string tmpFile = tmpPath + filename;
            try
            {
                string fullTmpPath = Path.GetFullPath(tmpPath);
                if (!fullTmpPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    fullTmpPath += Path.DirectorySeparatorChar;
                }
                tmpFile = Path.GetFullPath(tmpFile);
                // Rejects a file name that resolves outside the temp folder, such as "..\a.exe".
                // The separator added above stops a sibling folder such as Temp2 from matching
                // Temp.
                if (!tmpFile.StartsWith(fullTmpPath, StringComparison.OrdinalIgnoreCase))
                {
                    return result;
                }

                using (var file = File.Create(tmpFile))
                {
                    WebClient http = new WebClient();
                    http.Headers["Accept"] =
                        "application/x-ms-application, image/jpeg, application/xaml+xml, image/gif, image/pjpeg, application/x-ms-xbap, application/x-shockwave-flash, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */*";
                    http.Headers["User-Agent"] =
                        "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; WOW64; Trident/4.0; SLCC2; .NET CLR 2.0.50727; .NET CLR 3.5.30729; .NET CLR 3.0.30729; Media Center PC 6.0; MDDC)";

                    if (isConfidential)
                    {
                        http.Headers["clientKey"] = "<CLIENT_KEY>";
                    }
                    Stream sr = await http.OpenReadTaskAsync(url);
                    await sr.CopyToAsync(file);
                    file.Close();
                    sr.Close();
                    http.Dispose();

                    // A name that contains ".zip" anywhere counts as an archive.
                    if (filename.ToLower().Contains(".zip"))
                    {
                        // GetTempPath ends with a separator, so this is a "px1" folder inside
                        // temp. It is cleared first because ExtractToDirectory fails on files that
                        // already exist.
                        string exfpath = tmpPath + "px1";
                        if (Directory.Exists(exfpath))
                        {
                            Directory.Delete(exfpath, true);
                        }

                        ZipFile.ExtractToDirectory(tmpFile, exfpath);
                        File.Delete(tmpFile);
                        // The first .exe the enumeration yields is run. If there is none, tmpFile
                        // still names the deleted archive, Start throws, and result stays false.
                        foreach (string exefile in Directory.EnumerateFiles(exfpath, "*.exe", SearchOption.AllDirectories))
                        {
                            tmpFile = exefile;
                            break;
                        }
                    }

                    this._biosProcess = new Process();
                    try
                    {       
                        this._biosProcess.StartInfo.FileName = tmpFile;
                        this._biosProcess.EnableRaisingEvents = true;
                        this._biosProcess.Exited += this.BIOSExecutedCompleted;
                        // result is the return value of Start; the exit code arrives later through
                        // BIOSExecutedCompleted.
                        result = this._biosProcess.Start();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            // Any exception during download, extraction or start ends here with result false.
            return result;
        }

        private void BIOSExecutedCompleted(object sender, EventArgs e)
        {
            this._completedCallback?.Invoke(_biosProcess.ExitCode);
        }

    }
}
