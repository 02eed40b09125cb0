/*
 * Checks three things in the library. A two-level profile set written by PersistProfile.Save must
 * read back with equal values from the folder named by the DataPath setting. Clone on a
 * GpuProfiles must give copies that are independent of the source. The fan group TotalFanCtrlBase
 * must pass settings, Suspend and Resume on to each fan it holds. The fan test uses a recording
 * fake whose Calls list shows, in order, which calls reached each fan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Library.Enumeration;
using Library.Interface;
using Library.Model;
using Library.Properties;
using Xunit;

namespace Library.Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// Builds a set of two entries: the first has the given clock offset and a score, the
        /// second has an empty score and IsPass set, so tests can tell the sets apart by the
        /// offset.
        /// </summary>
        private static GpuProfiles Profiles(int offset)
        {
            return new GpuProfiles
            {
                index = 1,
                Items = new List<GpuProfile>
                {
                    new GpuProfile { GpuClockOffset = offset, Score = "12345", PowerTarget = 104.5f, GpuFan0Speed = 60 },
                    new GpuProfile { MemoryClockOffset = 500, Score = "", IsPass = true },
                },
            };
        }

        [Fact]
        public void ProfilesSavedUnderDataPathLoadBackEqual()
        {
            string appData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Set before Save so that DataPath expands under this folder, as the next assertions
            // require; the new GUID gives each run its own fresh folder.
            Environment.SetEnvironmentVariable("AppData", appData);
            var saved = new VgaProfiles { Items = new List<GpuProfiles> { Profiles(120), Profiles(-50) } };

            PersistProfile.Save("test.profile", saved);

            string folder = Environment.ExpandEnvironmentVariables(Settings.Default.DataPath);
            Assert.StartsWith(appData, folder);
            Assert.True(File.Exists(folder + "\\test.profile"));
            Assert.True(PersistProfile.Load("test.profile", out VgaProfiles loaded));
            // Reading the first profile's offset from each set checks that both sets come back in
            // the order they were saved: 120, then -50.
            Assert.Equal(new[] { 120, -50 }, loaded.Items.Select(p => p.Items[0].GpuClockOffset));
            Assert.Equal("12345", loaded.Items[0].Items[0].Score);
            Assert.Equal(104.5f, loaded.Items[0].Items[0].PowerTarget);
            Assert.Equal(500, loaded.Items[1].Items[1].MemoryClockOffset);
            Assert.True(loaded.Items[1].Items[1].IsPass);

            // A name never saved must make Load return false with a null out value rather than
            // throw.
            Assert.False(PersistProfile.Load("never-saved.profile", out VgaProfiles missing));
            Assert.Null(missing);
            File.Delete(folder + "\\test.profile");
            // Directory.Delete without the recursive flag throws on a folder that is not empty, so
            // the test also fails if Save left anything there besides the profile file.
            Directory.Delete(folder);
        }

        [Fact]
        public void CloneHoldsNewProfilesWithTheSameValues()
        {
            var original = Profiles(120);
            var clone = (GpuProfiles)original.Clone();

            // Both the list and its entries must be new objects, not shared references.
            Assert.NotSame(original.Items, clone.Items);
            Assert.NotSame(original.Items[0], clone.Items[0]);
            Assert.Equal(120, clone.Items[0].GpuClockOffset);
            Assert.Equal("12345", clone.Items[0].Score);

            // Changing the clone afterwards must leave the original at offset 120 with two
            // entries.
            clone.Items[0].GpuClockOffset = 0;
            clone.Items.RemoveAt(1);
            Assert.Equal(120, original.Items[0].GpuClockOffset);
            Assert.Equal(2, original.Items.Count);

            // A profile whose Score was never set must keep a null score through Clone, not an
            // empty string.
            var unscored = new GpuProfiles { Items = new List<GpuProfile> { new GpuProfile { GpuClockOffset = 30 } } };
            var unscoredClone = (GpuProfiles)unscored.Clone();
            Assert.Equal(30, unscoredClone.Items[0].GpuClockOffset);
            Assert.Null(unscoredClone.Items[0].Score);
        }

        /// <summary>
        /// A fake fan: the setters for FanMode, UpdatePeriod and TemperatureHysteresis, plus
        /// Suspend and Resume, append to Calls, while the other members are fixed or plain values.
        /// </summary>
        private class Fan : IFanCtrl
        {
            public List<string> Calls = new List<string>();
            private FanMode fanMode;
            private uint updatePeriod;
            private int temperatureHysteresis;

            public FanMode FanMode { get => fanMode; set { fanMode = value; Calls.Add("FanMode " + value); } }
            public uint UpdatePeriod { get => updatePeriod; set { updatePeriod = value; Calls.Add("UpdatePeriod " + value); } }
            public int TemperatureHysteresis { get => temperatureHysteresis; set { temperatureHysteresis = value; Calls.Add("TemperatureHysteresis " + value); } }
            public uint FanSpeed { get; set; }
            public uint FanSpeedMax => 100;
            public uint FanSpeedMin => 0;
            public uint FanSpeedStatus => 0;
            public uint FanTachometer => 0;
            public List<System.Windows.Point> Points { get; set; }
            public bool StepMode { get; set; }
            public bool Suspend() { Calls.Add("Suspend"); return true; }
            public bool Resume() { Calls.Add("Resume"); return true; }
        }

        [Fact]
        public void GroupSettingsReachEveryFan()
        {
            var fans = new List<Fan> { new Fan(), new Fan() };
            var group = new TotalFanCtrlBase(0) { FanCtrls = fans.Cast<IFanCtrl>().ToList() };

            group.FanMode = FanMode.MANUAL;
            group.FanMode = FanMode.MANUAL;
            group.UpdatePeriod = 500;
            group.UpdatePeriod = 500;
            group.TemperatureHysteresis = -3;
            group.TemperatureHysteresis = -3;
            group.TemperatureHysteresis = 0;
            Assert.True(group.Suspend());
            Assert.True(group.Resume());

            foreach (var fan in fans)
            {
                // Each fan sees FanMode MANUAL twice but UpdatePeriod 500 and
                // TemperatureHysteresis -3 only once, so the group forwards a repeated fan mode
                // but skips a repeated period or hysteresis value; hysteresis 0 still gets through
                // because it differs from -3.
                Assert.Equal(new[] { "FanMode MANUAL", "FanMode MANUAL", "UpdatePeriod 500",
                    "TemperatureHysteresis -3", "TemperatureHysteresis 0", "Suspend", "Resume" }, fan.Calls);
            }
            // The group's getters report the last value set on it.
            Assert.Equal(FanMode.MANUAL, group.FanMode);
            Assert.Equal(500u, group.UpdatePeriod);
        }
    }
}
