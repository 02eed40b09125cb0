/*
 * Wraps the list of GPU profile groups so that application settings store it as XML.
 */
using System.Collections.Generic;
using MyNetLibrary.ViewModel;
using System.Configuration;
using System.Xml.Serialization;

namespace Library.Model
{
    [SettingsSerializeAs(SettingsSerializeAs.Xml)]
    public class VgaProfiles
    {
        public List<GpuProfiles> Items { get; set; }
    }
}
