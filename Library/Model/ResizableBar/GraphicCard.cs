/*
 * Identifies the installed graphics card and decides whether its VBIOS is one the resizable-BAR
 * feature accepts, using two lookup tables keyed by PCI subsystem ID. The constructor does all the
 * work once: it queries NvApi for the card's name, VBIOS version string and PCI identifiers,
 * splits the subsystem ID into SVID and SSID, and then fills every public property from the table
 * lookups and a physical-memory probe. The public Check methods and GetCategory read only the two
 * tables and can be called again with other SSIDs or versions. Properties stay at their defaults
 * when the NvApi handle is null or a query fails.
 */
using Library.Hardware;
using ManagedNvApi;
using System;
using System.Collections.Generic;
using System.Threading;

using Library.Interface;


namespace Library.Model.ResizableBar
{
    /// <summary>
    /// Snapshot of one card's support state, filled once in the constructor and read-only to
    /// callers afterwards because every property setter is private.
    /// </summary>
    public class GraphicCard:IModelCheck
    {
        /// <summary>
        /// NvApi handle passed in by the caller; when it is null, the constructor skips all queries
        /// and every property keeps its default value.
        /// </summary>
        private readonly NvApi _nvapi;
        /// <summary>
        /// Table of (SSID, category) pairs mapped to a version string. The keys decide which models
        /// and categories are supported, and the values are the minimum versions that
        /// CheckBIOSSupport compares against.
        /// </summary>
        private readonly Dictionary<Key, string> _ssidBIOSVersions;
        /// <summary>
        /// Table of exact (SSID, installed version) pairs mapped to the category that build belongs
        /// to; CheckCategory reads it.
        /// </summary>
        private readonly Dictionary<SSIDVersion, BIOS_CATEGORY> _ssidVersionCategorys;
      
        /// <summary>
        /// Physical address probed by CheckCSM.
        /// </summary>
        private const ulong _vbiosAddress = 0xC0000;

        /// <summary>
        /// 是否为EVGA
        /// </summary>
        public bool IsEVGA { get; private set; }

        /// <summary>
        /// Returns exactly the same value as IsEVGA.
        /// </summary>
        public bool IsJALNOVEX => IsEVGA;

        /// <summary>
        /// 型号名称
        /// </summary>
        public string ModelName { get; private set; }
        /// <summary>
        /// BIOS版本
        /// </summary>
        public string BIOSVersion { get; private set; }
        /// <summary>
        /// 是否支持
        /// </summary>
        public bool IsModelSupport { get; private set; }
        /// <summary>
        /// 是否准备好
        /// </summary>
        public bool IsReady { get; private set; }
        /// <summary>
        /// BIOS类别
        /// </summary>
        public BIOS_CATEGORY Category { get; private set; }
        /// <summary>
        /// Categorys
        /// </summary>
        public List<BIOS_CATEGORY> Categorys { get; private set; }
        /// <summary>
        /// PCI卡厂商ID
        /// </summary>
        public ushort SVID { get; private set; }
        /// <summary>
        /// PCI子厂商ID
        /// </summary>
        public ushort SSID { get; private set; }
        /// <summary>
        /// 是否为CSM
        /// </summary>
        public bool IsCSM { get; private set; }


        /// <summary>
        /// Fills all properties in a fixed order. IsCSM must be computed before IsReady, which
        /// depends on it. BIOSVersion must be set before the category and support checks that take
        /// it.
        /// </summary>
        public GraphicCard(NvApi nvapi)
        {


            _nvapi = nvapi;
            // Several SSIDs have one entry per category, such as Normal, OC and LN2. GetCategory
            // returns those categories, and CheckBIOSSupport accepts a version that meets any one
            // of the thresholds. Adding a pair that is already present makes the initializer
            // throw, so the constructor fails.
            _ssidBIOSVersions = new Dictionary<Key, string>
            {

                //3090卡盐版N卡
                {new Key(14744,BIOS_CATEGORY.Normal), "94.02.42.C0.17"},
                {new Key(14744,BIOS_CATEGORY.OC), "94.02.42.C0.0F"},
                {new Key(14744,BIOS_CATEGORY.LN2), "94.02.42.C0.0C"},

                {new Key(14745,BIOS_CATEGORY.Normal), "94.02.42.C0.17"},
                {new Key(14745,BIOS_CATEGORY.OC), "94.02.42.C0.0F"},
                {new Key(14745,BIOS_CATEGORY.LN2), "94.02.42.C0.0C"},



                ///10xx卡支持列表
                {new Key(14713,BIOS_CATEGORY.Normal), "94.02.42.C0.10"},
                {new Key(14712,BIOS_CATEGORY.Normal), "94.02.42.80.C2"},
                {new Key(14709,BIOS_CATEGORY.Normal), "94.02.42.C0.10"},
                {new Key(14707,BIOS_CATEGORY.Normal), "94.02.42.C0.16"},
                {new Key(14705,BIOS_CATEGORY.Normal), "94.02.42.C0.16"},

                {new Key(14725,BIOS_CATEGORY.Normal), "94.02.42.80.28"},
                {new Key(14725,BIOS_CATEGORY.OC), "94.02.42.80.FB"},
                {new Key(14727,BIOS_CATEGORY.Normal), "94.02.42.80.AD"},
                {new Key(14727,BIOS_CATEGORY.OC), "94.02.42.80.27"},
                {new Key(14728,BIOS_CATEGORY.Normal), "94.02.42.C0.0E"},
                {new Key(14728,BIOS_CATEGORY.OC), "94.02.42.C0.11"},
                {new Key(14729,BIOS_CATEGORY.Normal), "94.02.42.80.3C"},
                {new Key(14729,BIOS_CATEGORY.OC), "94.02.42.80.3D"},

                {new Key(14721,BIOS_CATEGORY.Normal), "94.02.42.C0.09"},
                {new Key(14721,BIOS_CATEGORY.OC), "94.02.42.C0.0D"},
                {new Key(14722,BIOS_CATEGORY.Normal), "94.02.42.C0.05"},
                {new Key(14722,BIOS_CATEGORY.OC), "94.02.42.C0.02"},
                {new Key(14723,BIOS_CATEGORY.Normal), "94.02.42.C0.03"},
                {new Key(14723,BIOS_CATEGORY.OC), "94.02.42.C0.06"},
                {new Key(14726,BIOS_CATEGORY.Normal), "94.02.42.C0.05"},
                {new Key(14726,BIOS_CATEGORY.OC), "94.02.42.C0.02"},

                {new Key(14473,BIOS_CATEGORY.Normal), "94.02.42.C0.14"},
                {new Key(14472,BIOS_CATEGORY.Normal), "94.02.42.C0.0A"},
                {new Key(14469,BIOS_CATEGORY.Normal), "94.02.42.C0.14"},
                {new Key(14467,BIOS_CATEGORY.Normal), "94.02.42.C0.13"},
                {new Key(14465,BIOS_CATEGORY.Normal), "94.02.42.C0.13"},

                {new Key(14485,BIOS_CATEGORY.Normal), "94.02.42.80.51"},
                {new Key(14485,BIOS_CATEGORY.OC), "94.02.42.80.52"},
                {new Key(14487,BIOS_CATEGORY.Normal), "94.02.42.80.16"},
                {new Key(14487,BIOS_CATEGORY.OC), "94.02.42.80.31"},
                {new Key(14488,BIOS_CATEGORY.Normal), "94.02.42.C0.04"},
                {new Key(14488,BIOS_CATEGORY.OC), "94.02.42.80.FC"},
                {new Key(14489,BIOS_CATEGORY.Normal), "94.02.42.80.24"},
                {new Key(14489,BIOS_CATEGORY.OC), "94.02.42.80.25"},

                ///20xx卡支持列表，同10xx一样开启SAM
                {new Key(14165,BIOS_CATEGORY.Normal), "94.04.3A.80.37"},
                {new Key(14163,BIOS_CATEGORY.Normal), "94.04.3A.40.5D"},
                {new Key(14161,BIOS_CATEGORY.Normal), "94.04.3A.40.5D"},
                {new Key(14181,BIOS_CATEGORY.Normal), "94.04.3A.40.C2"},
                {new Key(14181,BIOS_CATEGORY.OC), "94.04.3A.40.D2"},
                {new Key(14183,BIOS_CATEGORY.Normal), "94.04.3A.40.C0"},
                {new Key(14183,BIOS_CATEGORY.OC), "94.04.3A.40.C1"},

                //新版20系开启方法
                {new Key(13927,BIOS_CATEGORY.Normal), "94.04.38.80.6D"},
                {new Key(13925,BIOS_CATEGORY.Normal), "94.04.38.80.6E"},
                {new Key(13923,BIOS_CATEGORY.Normal), "94.04.38.80.6B"},
                {new Key(13921,BIOS_CATEGORY.Normal), "94.04.38.80.6C"},

                //13xx/14xx/15xx/16xx系列开启方法
                {new Key(13911,BIOS_CATEGORY.Normal), "94.06.14.40.45"},
                {new Key(13909,BIOS_CATEGORY.Normal), "94.06.14.40.46"}
            };

            // Each SSID appears with several build strings that map to the same category. Lookups
            // need the exact version text, so a build that is not listed here falls back to Normal
            // in CheckCategory.
            _ssidVersionCategorys = new Dictionary<SSIDVersion, BIOS_CATEGORY>
            {
                //3090卡盐版N卡
                {new SSIDVersion(14744,"94.02.42.00.0B"),BIOS_CATEGORY.Normal},              
                {new SSIDVersion(14744,"94.02.42.00.10"),BIOS_CATEGORY.OC},

                {new SSIDVersion(14745,"94.02.42.00.0B"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14745,"94.02.42.00.10"),BIOS_CATEGORY.OC},
                {new SSIDVersion(14744,"94.02.42.00.0F"),BIOS_CATEGORY.LN2},
                {new SSIDVersion(14745,"94.02.42.00.0F"),BIOS_CATEGORY.LN2},




                ///10xx卡支持列表
                {new SSIDVersion(14713,"94.02.26.48.78"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14713,"94.02.42.80.36"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14713,"94.02.42.80.C1"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14712,"94.02.26.88.7B"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14712,"94.02.42.80.37"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14712,"94.02.42.80.C2"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14709,"94.02.26.40.B2"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14709,"94.02.26.48.78"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14709,"94.02.42.80.36"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14709,"94.02.42.80.C1"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14707,"94.02.26.00.2F"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14707,"94.02.26.40.64"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14707,"94.02.26.48.77"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14707,"94.02.42.80.35"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14707,"94.02.42.80.C1"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14705,"94.02.26.00.2F"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14705,"94.02.26.40.64"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14705,"94.02.26.48.77"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14705,"94.02.42.80.35"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14705,"94.02.42.80.9C"),BIOS_CATEGORY.Normal},




                {new SSIDVersion(14725,"94.02.26.80.EB"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14725,"94.02.26.48.3D"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14725,"94.02.26.80.EC"),BIOS_CATEGORY.OC},
                {new SSIDVersion(14725,"94.02.26.48.3E"),BIOS_CATEGORY.OC},
                
                {new SSIDVersion(14727,"94.02.26.80.C9"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14727,"94.02.26.48.15"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14727,"94.02.26.80.D0"),BIOS_CATEGORY.OC},
                {new SSIDVersion(14727,"94.02.26.48.16"),BIOS_CATEGORY.OC},
                
                {new SSIDVersion(14728,"94.02.42.00.08"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14728,"94.02.42.00.43"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14728,"94.02.42.00.09"),BIOS_CATEGORY.OC},
                {new SSIDVersion(14728,"94.02.42.00.44"),BIOS_CATEGORY.OC},

                {new SSIDVersion(14729,"94.02.26.48.15"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14729,"94.02.26.48.16"),BIOS_CATEGORY.OC},
                {new SSIDVersion(14729,"94.02.26.48.F8"),BIOS_CATEGORY.OC},


                {new SSIDVersion(14721,"94.02.42.80.4D"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14721,"94.02.42.80.4C"),BIOS_CATEGORY.OC},

                {new SSIDVersion(14722,"94.02.42.80.14"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14722,"94.02.42.80.15"),BIOS_CATEGORY.OC},

                {new SSIDVersion(14723,"94.02.42.80.58"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14723,"94.02.42.80.59"),BIOS_CATEGORY.OC},

                {new SSIDVersion(14726,"94.02.42.80.14"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14726,"94.02.42.80.15"),BIOS_CATEGORY.OC},



                {new SSIDVersion(14725,"94.02.26.88.13"),BIOS_CATEGORY.Normal_beta},
                {new SSIDVersion(14725,"94.02.26.88.14"),BIOS_CATEGORY.OC_beta},
                {new SSIDVersion(14727,"94.02.26.48.F7"),BIOS_CATEGORY.Normal_beta},
                {new SSIDVersion(14727,"94.02.26.48.F8"),BIOS_CATEGORY.OC_beta},
                {new SSIDVersion(14728,"94.02.42.80.04"),BIOS_CATEGORY.Normal_beta},
                {new SSIDVersion(14728,"94.02.42.80.03"),BIOS_CATEGORY.OC_beta},                



                ///20xx卡支持列表，同10xx一样开启SAM
                {new SSIDVersion(14473,"94.02.26.48.76"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14473,"94.02.42.80.39"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14473,"94.02.42.80.C4"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14472,"94.02.26.88.92"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14472,"94.02.42.80.3A"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14472,"94.02.42.80.C3"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14469,"94.02.26.40.CC"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14469,"94.02.26.48.76"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14469,"94.02.42.80.39"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14469,"94.02.42.80.C4"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14467,"94.02.26.00.30"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14467,"94.02.26.40.BE"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14467,"94.02.26.48.75"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14467,"94.02.42.80.38"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14465,"94.02.26.00.30"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14465,"94.02.26.40.BE"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14465,"94.02.26.48.75"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14465,"94.02.42.80.38"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14485,"94.02.26.80.99"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14485,"94.02.26.48.69"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14485,"94.02.26.80.A4"),BIOS_CATEGORY.OC},
                {new SSIDVersion(14485,"94.02.26.48.AD"),BIOS_CATEGORY.OC},

                {new SSIDVersion(14487,"94.02.26.80.70"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14487,"94.02.26.48.68"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14487,"94.02.26.80.9C"),BIOS_CATEGORY.OC},
                {new SSIDVersion(14487,"94.02.26.48.AE"),BIOS_CATEGORY.OC},

                {new SSIDVersion(14488,"94.02.26.88.C4"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14488,"94.02.42.00.47"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14488,"94.02.26.88.C5"),BIOS_CATEGORY.OC},
                {new SSIDVersion(14488,"94.02.42.00.46"),BIOS_CATEGORY.OC},

                {new SSIDVersion(14489,"94.02.26.48.68"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14489,"94.02.26.48.AE"),BIOS_CATEGORY.OC},
                {new SSIDVersion(14489,"94.02.26.48.88"),BIOS_CATEGORY.OC},





                {new SSIDVersion(14485,"94.02.26.48.EE"),BIOS_CATEGORY.Normal_beta},
                {new SSIDVersion(14485,"94.02.26.48.EF"),BIOS_CATEGORY.OC_beta},
                {new SSIDVersion(14487,"94.02.26.48.87"),BIOS_CATEGORY.Normal_beta},
                {new SSIDVersion(14487,"94.02.26.48.88"),BIOS_CATEGORY.OC_beta},
                {new SSIDVersion(14488,"94.02.42.40.F6"),BIOS_CATEGORY.Normal_beta},
                {new SSIDVersion(14488,"94.02.42.40.F7"),BIOS_CATEGORY.OC_beta},



                {new SSIDVersion(14165,"94.04.25.40.DE"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14165,"94.04.25.80.6A"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14165,"94.04.3A.40.5E"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14163,"94.04.25.40.6C"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14163,"94.04.25.80.60"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14161,"94.04.25.00.DB"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14161,"94.04.25.40.6C"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14161,"94.04.25.80.60"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(14181,"94.04.25.80.89"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14181,"94.04.25.80.8A"),BIOS_CATEGORY.OC},

                {new SSIDVersion(14183,"94.04.25.80.6B"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(14183,"94.04.25.80.6E"),BIOS_CATEGORY.OC},


                //新版20系开启方法
                {new SSIDVersion(13927,"94.04.27.80.7B"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(13927,"94.04.38.40.17"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(13927,"94.04.38.80.29"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(13925,"94.04.27.80.89"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(13925,"94.04.38.40.16"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(13925,"94.04.38.80.2A"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(13923,"94.04.27.80.F9"),BIOS_CATEGORY.Normal},
                {new SSIDVersion(13923,"94.04.38.00.DC"),BIOS_CATEGORY.Normal},

                {new SSIDVersion(13921,"94.04.38.00.D2"),BIOS_CATEGORY.Normal},
            };





           
            // Every query is made for gpuId 0. The remaining IDs are out-parameters filled by
            // getPCIIdentifiers.
            uint gpuId = 0;
            uint deviceId = 0;
            uint SubSystemId = 0;
            uint RevisionId = 0;
            uint extDeviceId = 0;

            // Only ModelName is set unconditionally in this branch. The other properties depend on
            // the individual NvApi calls succeeding.
            if (_nvapi != null)
            {
                //型号
                ModelName = _nvapi.get_GpuGetFullName(gpuId).Replace("NVIDIA", "").Trim();
                //BIOS
                string strVBIOSVersionString = "";
                // If this call fails, BIOSVersion stays null. String.Compare treats null as less
                // than any string, so CheckBIOSSupport then returns false, and CheckCategory looks
                // up a null version.
                if (_nvapi.getGpuVbiosVersionString(gpuId, ref strVBIOSVersionString))
                {
                    // Upper-casing matches the upper-case hex letters used in both tables, so
                    // exact lookups and comparisons see the same characters.
                    BIOSVersion = strVBIOSVersionString.ToUpper();            
                }

                // If the PCI query fails, none of the properties below are set. IsReady stays
                // false and Categorys stays null.
                if (_nvapi.getPCIIdentifiers(gpuId, ref deviceId, ref SubSystemId, ref RevisionId, ref extDeviceId))
                {
                    // The low 16 bits become SVID and the high 16 bits become SSID. For example,
                    // 0x38981234 gives SVID 0x1234 and SSID 0x3898, which is 14488, an SSID listed
                    // in both tables.
                    SVID = (ushort)(SubSystemId & 0xFFFF);
                    SSID = (ushort)(SubSystemId >> 16);
                    IsEVGA = CheckEVGA(SVID);
                    IsModelSupport = CheckModelSupport(SSID);
                    IsCSM = CheckCSM();
                    // Ready requires both conditions: a VBIOS at or above a listed threshold for
                    // this SSID, and no CSM detection. The non-short-circuit & is harmless here
                    // because both operands are plain booleans that are already known.
                    IsReady = CheckBIOSSupport(SSID, BIOSVersion) & !IsCSM;
                    Category = CheckCategory(SSID, BIOSVersion);
                    Categorys = GetCategory(SSID);
                }
            }


        }


        /// <summary>
        /// Compares the subsystem vendor ID against a single fixed value.
        /// </summary>
        public bool CheckEVGA(ushort vendorId) => vendorId == 0x3842;


        /// <summary>
        /// True if the SSID has at least one entry in the threshold table, whatever its category.
        /// The loop stops at the first match.
        /// </summary>
        public bool CheckModelSupport(ushort ssid)
        {
            bool supported = false;
            foreach (Key key in _ssidBIOSVersions.Keys)
            {
                if (key.SSID == ssid)
                {
                    supported = true;
                    break;
                }
            }
            return supported;
        }
        /// <summary>
        /// Narrower check that needs the exact (SSID, category) pair. For example, 14713 with OC is
        /// false, because only Normal is listed for that SSID.
        /// </summary>
        public bool CheckModelSupport(ushort ssid,BIOS_CATEGORY category)
        {
            Key key = new Key(ssid, category);
            return _ssidBIOSVersions.ContainsKey(key);
        }


        /// <summary>
        /// Reports true only when two reads of the same two bytes, about 10 ms apart, both return
        /// the expected value. Any exception from PhysicalMemory is swallowed and reported as
        /// false.
        /// </summary>
        private bool CheckCSM()
        {
            bool detected = false;

            byte buffer =0;
            try
            {

                // The first read gates the rest. A mismatch here returns false without pausing.
                if (PhysicalMemory.ReadValue(_vbiosAddress, out buffer, 1ul, 2ul) == 0xAA55)
                {
                    byte[] vbios = new byte[0x2];
                    PhysicalMemory.Read(_vbiosAddress, ref vbios[0],1ul, 2ul);
                    Thread.Sleep(10);
                    // The second read after the pause must match as well, so a single matching
                    // read is not enough to set detected.
                    if (PhysicalMemory.ReadValue(_vbiosAddress, out buffer, 1ul, 2ul) == 0xAA55)
                    {
                        detected = true;
                    }

                   
                }


            }
            catch (Exception)
            {
            }
            return detected;

        }


        /// <summary>
        /// Exact lookup of the installed build. For SSID 14744, "94.02.42.00.10" gives OC and
        /// "94.02.42.00.0F" gives LN2. A build that is not in the table gives Normal, so Normal
        /// cannot tell a listed Normal build from an unknown one.
        /// </summary>
        public BIOS_CATEGORY CheckCategory(ushort ssid, string version)
        {
            SSIDVersion key = new SSIDVersion(ssid, version);
            BIOS_CATEGORY result;
            // The equality check on the key compares Version while ignoring case under the current
            // culture.
            if (!_ssidVersionCategorys.TryGetValue(key, out result))
            {
                // 默认的 categroy
                result = BIOS_CATEGORY.Normal;
            }
            
            return result;
        }

        /// <summary>
        /// Collects every category listed for the SSID in the threshold table, in dictionary
        /// enumeration order. SSID 14744 yields Normal, OC and LN2, and an unlisted SSID yields an
        /// empty list.
        /// </summary>
        public List<BIOS_CATEGORY> GetCategory(ushort ssid)
        {
            List<BIOS_CATEGORY> list = new List<BIOS_CATEGORY>();         

            foreach (Key key in _ssidBIOSVersions.Keys)
            {
                if (key.SSID == ssid)
                {
                    list.Add(key.Category);
                }
            }
            return list;

        }



        /// <summary>
        /// True when the version is greater than or equal to the threshold of any category listed
        /// for the SSID. The installed category is not taken into account, so meeting the lowest
        /// threshold is enough.
        /// </summary>
        public bool CheckBIOSSupport(ushort ssid, string version)
        {
      

            bool result = false;

            // Scans every key rather than doing direct lookups, because a single SSID can have up
            // to three categories.
            foreach (Key key in _ssidBIOSVersions.Keys)
            {
                if (key.SSID == ssid)
                {
                    string ver = _ssidBIOSVersions[key];
                    // Culture-sensitive string ordering is used as a version test. For SSID 14725,
                    // version "94.02.26.48.3D" against the threshold "94.02.42.80.28" first
                    // differs at "26" against "42". Since '2' sorts before '4', the result is
                    // negative and that threshold is not met.
                    if (string.Compare(version, ver) >= 0)
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;

        }


        /// <summary>
        /// Key for the threshold table. Two keys are equal when both the SSID and the category
        /// match.
        /// </summary>
        private struct Key : IEquatable<Key>
        {
            public ushort SSID { get; set; }

            public BIOS_CATEGORY Category { get; set; }

            public Key(ushort ssid, BIOS_CATEGORY category)
            {
                SSID = ssid;
                Category = category;
            }

            /// <summary>
            /// Typed equality that the dictionary's default comparer uses for Key.
            /// </summary>
            public bool Equals(Key other)
            {
                return SSID == other.SSID && Category == other.Category;
            }
        }


        /// <summary>
        /// Key for the category table, pairing an SSID with one exact VBIOS version string.
        /// </summary>
        private struct SSIDVersion : IEquatable<SSIDVersion>
        {
            public ushort SSID { get; set; }

            public string Version { get; set; }

            public SSIDVersion(ushort ssid, string version)
            {
                SSID = ssid;
                Version = version;
            }

            /// <summary>
            /// Calls Equals on this instance's Version, so the Version of this instance must not be
            /// null. The SSIDs must match exactly, while the versions are compared
            /// case-insensitively under the current culture.
            /// </summary>
            public bool Equals(SSIDVersion other)
            {
                return SSID == other.SSID && Version.Equals(other.Version, StringComparison.CurrentCultureIgnoreCase);
            }
        }


    }
}
