using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Install
{
    /// <summary>
    /// Reads the setup package: [stored files][setup JSON, UTF-8][8-byte little-endian JSON length].
    /// The JSON's "files" array gives each stored file's name, offset from the start of the
    /// package and size.
    /// </summary>
    public static class setupFile
    {
        public static JObject json;
        static string packagePath;

        public static bool init(string path)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (fs.Length < 8){
                        return false;
                    }
                    BinaryReader reader = new BinaryReader(fs);
                    fs.Seek(-8, SeekOrigin.End);
                    long jsonLength = reader.ReadInt64();
                    if (jsonLength <= 0 || jsonLength > fs.Length - 8){
                        return false;
                    }
                    fs.Seek(-8 - jsonLength, SeekOrigin.End);
                    json = JObject.Parse(Encoding.UTF8.GetString(reader.ReadBytes((int)jsonLength)));
                }
                packagePath = path;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The package opened at a stored file's first byte; the caller reads its "size" bytes.
        /// </summary>
        public static Stream openEntry(JObject entry)
        {
            FileStream fs = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            fs.Seek((long)entry["offset"], SeekOrigin.Begin);
            return fs;
        }

        public static byte[] getFile(string name)
        {
            JObject entry = json["files"].Cast<JObject>().First(f => (string)f["name"] == name);
            using (Stream stream = openEntry(entry))
            {
                return new BinaryReader(stream).ReadBytes((int)entry["size"]);
            }
        }

        public static Stream getFileStream(string name)
        {
            return new MemoryStream(getFile(name));
        }

        /// <summary>
        /// The stored files to install: all but the setup's own "custom\" files and the ignored
        /// names, with renamed names changed. Each entry keeps its offset and size.
        /// </summary>
        public static JObject[] getInstallFilesList(List<string> ignoreFiles, Dictionary<string, string> renameFiles)
        {
            List<JObject> list = new List<JObject>();
            foreach (JObject file in json["files"])
            {
                string name = (string)file["name"];
                if (name.StartsWith("custom\\") || ignoreFiles.Contains(name)){
                    continue;
                }
                JObject entry = (JObject)file.DeepClone();
                if (renameFiles.ContainsKey(name)){
                    entry["name"] = renameFiles[name];
                }
                list.Add(entry);
            }
            return list.ToArray();
        }
    }
}
