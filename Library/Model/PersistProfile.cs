/*
 * Saves and loads objects as DataContract XML files in the data folder named by the DataPath
 * setting, after environment variables in that setting are expanded.
 */
using System;
using MyNetLibrary.ViewModel;
using System.Runtime.Serialization;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;
using Library.Properties;

namespace Library.Model
{
    public class PersistProfile
    {
        /// <summary>
        /// Creates the folder when it is missing, so Save can always open a file there; the file
        /// name is appended after a backslash.
        /// </summary>
        static private string GetFullPath(string filename)
        {
            string _datapath = Settings.Default.DataPath;
            _datapath = Environment.ExpandEnvironmentVariables(_datapath);

            if (!Directory.Exists(_datapath))
            {
                Directory.CreateDirectory(_datapath);
            }

            string _fullfilename = _datapath + "\\" + filename;

            return _fullfilename;
        }
        static public void Save<T>(string profileName, T source)
        {
            string filename = GetFullPath(profileName);
            // FileMode.Create truncates an existing file, so a save replaces the previous profile
            // entirely.
            using (var writer = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                var serializer = new DataContractSerializer(typeof(T));
                serializer.WriteObject(writer, source);
            }
        }

        /// <summary>
        /// Returns false, with target set to its default, when the file does not exist. A file that
        /// fails to deserialize throws instead of returning false.
        /// </summary>
        static public bool Load<T>(string profileName, out T target)
        {
            bool bSucceeded;
            target = default(T);
            string filename = GetFullPath(profileName);
            if (File.Exists(filename))
            {
                using (var reader = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    var deserializer = new DataContractSerializer(typeof(T));
                    target = (T)deserializer.ReadObject(reader);
                    bSucceeded = true;
                }
            }
            else
            {
                return false;
            }
            return bSucceeded;
        }
    }
}
