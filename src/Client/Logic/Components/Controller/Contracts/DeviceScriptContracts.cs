/*
 * Three JSON shapes for device scripts: a checksum entry with name, file name and SHA-256 value, a
 * file entry carrying the file's bytes, and a wrapper listing file entries under "data".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    public class DeviceScriptChecksumContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("filename")]
        public string Filename { get; set; }

        [JsonPropertyName("checksumSha256")]
        public string ChecksumSha256 { get; set; }

        /// <summary>
        /// Prints the name and file name only, leaving the checksum out of log text.
        /// </summary>
        public override string ToString() => $"{Name} ({Filename})";
    }

    public class DeviceScriptFileContract
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("filename")]
        public string Filename { get; set; }

        /// <summary>
        /// base64 on the wire.
        /// </summary>
        [JsonPropertyName("file")]
        public byte[] File { get; set; }
    }

    public class DeviceScriptFilesContract
    {
        /// <summary>
        /// Empty by default, so a missing field yields no files instead of null.
        /// </summary>
        [JsonPropertyName("data")]
        public List<DeviceScriptFileContract> Data { get; set; } = new();
    }
}
