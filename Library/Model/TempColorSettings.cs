/*
 * Wraps the temperature color list in a type that application settings store as XML.
 */
using Library.Interface;

using MyNetLibrary.ViewModel;
using System.Collections.Generic;
using System.Configuration;
using System.Xml.Serialization;

namespace Library.Model
{
    [SettingsSerializeAs(SettingsSerializeAs.Xml)]
    public class TempColorSettings
    {
        public List<TemperatureColors> Items { get; set; }
    }
}
