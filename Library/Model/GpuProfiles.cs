/*
 * Holds an index and a list of GPU profiles that can be cloned together.
 */
using MyNetLibrary.Extension;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Library.Model
{
    public class GpuProfiles : ICloneable
    {
        public uint index { get; set; }
        public List<GpuProfile> Items { get; set; }
        public Object Clone()
        {
            GpuProfiles gpuProfiles = (GpuProfiles) MemberwiseClone();
            // ToList builds a new List, so adding to or removing from the copy leaves the
            // original's list unchanged.
            gpuProfiles.Items = Items.Clone().ToList();
            return gpuProfiles;
        }

    }
}
