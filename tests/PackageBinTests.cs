/*
 * Tests for PackageBin.Process: each test builds a throwaway root folder, runs Process on it, and
 * checks either the return code, the exact exception message, or the Intel HEX files it writes.
 * MakeRoot, WriteConfig and VersionDef build the inputs. ReadHex, Slice and Crc32 rebuild the
 * expected memory image so each output can be compared byte for byte. A root gets its version
 * numbers from Oxpecker_version.txt when its GUI folder is TouchGFX_Oxpecker, and from
 * OxpeckerTemplateConfig.xml when it is plain TouchGFX. Dispose deletes every root afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Oxpecker_Package_Tool;
using Xunit;

namespace Oxpecker_Package_Tool.Tests
{
    // Each test packages a root folder of its own, made under the temp folder, through
    // new PackageBin(root).Process() as Program does. Run with MONO_IOMAP=all.
    public class PackageBinTests : IDisposable
    {
        /// <summary>
        /// The standard Intel HEX end-of-file record: zero length, address 0000, type 01, checksum
        /// FF.
        /// </summary>
        private const string Eof = ":00000001FF";
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so this list only
        /// holds the roots of one test.
        /// </summary>
        private readonly List<string> _roots = new List<string>();

        public void Dispose()
        {
            foreach (string root in _roots)
                Directory.Delete(root, true);
        }

        /// <summary>
        /// A length of 0 leaves that .bin file out and a null versionFile leaves the version file
        /// out; the error tests rely on both.
        /// </summary>
        private string MakeRoot(string guiFolder, int bootloaderLength, int projectLength, string versionFile)
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            _roots.Add(root);
            Directory.CreateDirectory(Path.Combine(root, guiFolder));
            Directory.CreateDirectory(Path.Combine(root, "Release", "hex"));
            Directory.CreateDirectory(Path.Combine(root, "Release", "bin"));
            if (bootloaderLength > 0)
                File.WriteAllBytes(Path.Combine(root, "Release", "bin", "bootloader.bin"), Pattern(bootloaderLength, 3));
            if (projectLength > 0)
                File.WriteAllBytes(Path.Combine(root, "Release", "bin", "project.bin"), Pattern(projectLength, 7));
            if (versionFile != null)
                File.WriteAllText(Path.Combine(root, "Oxpecker_version.txt"), versionFile);
            return root;
        }

        private static byte[] Pattern(int length, int step)
        {
            // Step 3 and step 7 give the two .bin files different contents, so swapped inputs are
            // caught; values wrap, e.g. i = 37 with step 7 gives 259, stored as 3.
            return Enumerable.Range(0, length).Select(i => (byte)(i * step)).ToArray();
        }

        private static string VersionDef(string name, string type = "R", string major = "01", string minor = "002", string label = "A", string version = "3")
        {
            // The defaults R, 01, 002, A and 3 produce the name PAAFIR01-002-A3 checked in the
            // template test.
            return "<VersionDef><Name>" + name + "</Name><ReleaseType>" + type + "</ReleaseType><MajorVersion>" + major
                + "</MajorVersion><MinorVersion>" + minor + "</MinorVersion><ReleaseLabel>" + label
                + "</ReleaseLabel><Version>" + version + "</Version></VersionDef>";
        }

        private static void WriteConfig(string root, string extraPaths, string versions)
        {
            string paths = "";
            // These three paths all point at Release, so every output lands in Release/hex and
            // inputs come from Release/bin.
            foreach (string name in new[] { "productcodeHexFolderPath", "combinedHexFolderPath", "projectBinFile" })
                paths += "<PathDef><Name>" + name + "</Name><Value>Release</Value></PathDef>";
            File.WriteAllText(Path.Combine(root, "OxpeckerTemplateConfig.xml"),
                "<OxPackConfig><Paths>" + paths + extraPaths + "</Paths><Versions>" + versions + "</Versions></OxPackConfig>");
        }

        // Reads an Intel HEX file into address -> byte, checking that every record's bytes sum to 0 mod 256.
        private static Dictionary<uint, byte> ReadHex(string path)
        {
            var image = new Dictionary<uint, byte>();
            uint upper = 0;
            foreach (string line in File.ReadAllLines(path))
            {
                Assert.StartsWith(":", line);
                // The leading ':' makes the line length odd, so Length / 2 is the number of hex
                // byte pairs after it.
                byte[] record = Enumerable.Range(0, line.Length / 2).Select(i => Convert.ToByte(line.Substring(1 + 2 * i, 2), 16)).ToArray();
                // Byte count plus five: the count itself, two address bytes, the type and the
                // checksum.
                Assert.Equal(record[0] + 5, record.Length);
                Assert.Equal(0, record.Sum(b => b) % 256);
                // Type 4 sets the upper 16 address bits and type 0 places data at upper + the
                // 16-bit offset; other types, such as end of file, add nothing.
                if (record[3] == 4)
                    upper = (uint)(record[4] << 24 | record[5] << 16);
                else if (record[3] == 0)
                    for (int i = 0; i < record[0]; i++)
                        image[upper + (uint)(record[1] << 8 | record[2]) + (uint)i] = record[4 + i];
            }
            return image;
        }

        private static byte[] Slice(Dictionary<uint, byte> image, uint start, int count)
        {
            // A gap in the image throws KeyNotFoundException, so any unwritten address fails the
            // test.
            return Enumerable.Range(0, count).Select(i => image[start + (uint)i]).ToArray();
        }

        private static byte[] Crc32(IEnumerable<byte> data)
        {
            // Reflected CRC-32 with polynomial 0xEDB88320, start value all ones and a final
            // inversion; for "123456789" it gives 0xCBF43926.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            // The four bytes come out in BitConverter's machine byte order.
            return BitConverter.GetBytes(~crc);
        }

        [Fact]
        public void VersionFile_zebra_package_writes_bootloader_product_and_combined_hex()
        {
            // The product crosses a 64 KiB segment and its length is not a multiple of 16.
            string root = MakeRoot("TouchGFX_Oxpecker", 0x5000, 0x10000 + 1000, "bootloader 7\nproject 12\ncombined 3\n");

            // Process is expected to rewrite bootloader.bin and project.bin in place, padded,
            // before they are read back below.
            Assert.Equal(RetCode.Success, new PackageBin(root).Process());

            string hex = Path.Combine(root, "Release", "hex");
            string bootHex = Path.Combine(hex, "BAAFIS00-002-R07M0.hex");
            string productHex = Path.Combine(hex, "PAAFIS00-002-R12M0.hex");
            string combinedHex = Path.Combine(hex, "CAAFIS00-002-R03M0.hex");

            byte[] bootloader = File.ReadAllBytes(Path.Combine(root, "Release", "bin", "bootloader.bin"));
            // Bootloader: 0x5000 bytes of pattern plus 0xB000 bytes of 0xFF make exactly 64 KiB.
            Assert.Equal(Pattern(0x5000, 3).Concat(Enumerable.Repeat((byte)0xFF, 0xB000)), bootloader);
            Encoding.ASCII.GetBytes("BAAFIS00-002-R07").CopyTo(bootloader, 0xFFD0);
            // The CRC covers 0x3000 to 0xFFFB (0xCFFC bytes) and fills the last four bytes, after
            // the name has been stamped at 0xFFD0.
            Crc32(bootloader.Skip(0x3000).Take(0xFFFC - 0x3000)).CopyTo(bootloader, 0xFFFC);
            Dictionary<uint, byte> boot = ReadHex(bootHex);
            Assert.Equal(0x10000, boot.Count);
            Assert.Equal(bootloader, Slice(boot, 0x08000000, 0x10000));

            byte[] project = File.ReadAllBytes(Path.Combine(root, "Release", "bin", "project.bin"));
            // 66536 bytes are padded with 8 bytes of 0xFF to 66544, which is 4159 × 16.
            Assert.Equal(Pattern(0x10000 + 1000, 7).Concat(Enumerable.Repeat((byte)0xFF, 8)), project);
            byte[] trailer = Encoding.ASCII.GetBytes("PAAFIS00-002-R12").Concat(Enumerable.Repeat((byte)0xFF, 12)).ToArray();
            Dictionary<uint, byte> product = ReadHex(productHex);
            Assert.Equal(project.Length + 32, product.Count);
            Assert.Equal(project, Slice(product, 0x08010000, project.Length));
            // The 32-byte trailer sits in the last 32 bytes below 0x08200000: a 16-byte name, 12
            // bytes of 0xFF, then a CRC over the project and those 28 trailer bytes only, not the
            // gap between them.
            Assert.Equal(trailer.Concat(Crc32(project.Concat(trailer))), Slice(product, 0x081FFFE0, 32));

            string[] combined = File.ReadAllLines(combinedHex);
            // The combined file is the bootloader file without its end record, followed by the
            // product file unchanged.
            Assert.Equal(File.ReadAllLines(bootHex).Where(l => l != Eof).Concat(File.ReadAllLines(productHex)), combined);
            Assert.Single(combined, Eof);
            Assert.Equal(Eof, combined.Last());
        }

        [Fact]
        public void TemplateConfig_vendor_package_writes_product_and_combined_hex_only()
        {
            string root = MakeRoot("TouchGFX", 0x100, 0x200, null);
            WriteConfig(root, "", VersionDef("productcodeVersion") + VersionDef("combinedcodeVersion", version: "4"));

            // The config is held open for writing by another program that lets others only read it.
            using (new FileStream(Path.Combine(root, "OxpeckerTemplateConfig.xml"), FileMode.Open, FileAccess.Write, FileShare.Read))
                Assert.Equal(RetCode.Success, new PackageBin(root).Process());

            string hex = Path.Combine(root, "Release", "hex");
            // A plain TouchGFX root gets no bootloader hex; only these two files may exist.
            Assert.Equal(new[] { "CAAFIR01-002-A4.hex", "PAAFIR01-002-A3.hex" }, Directory.GetFiles(hex).Select(Path.GetFileName).OrderBy(n => n));
            // Here the name is 15 characters, so the 16th stamped byte is a period.
            Assert.Equal("PAAFIR01-002-A3.", Encoding.ASCII.GetString(Slice(ReadHex(Path.Combine(hex, "PAAFIR01-002-A3.hex")), 0x081FFFE0, 16)));
        }

        private const string BootloaderPaths = "<PathDef><Name>bootloaderHexFolderPath</Name><Value>Release</Value></PathDef><PathDef><Name>bootloaderBinFile</Name><Value>Release</Value></PathDef>";

        [Theory]
        [InlineData("TouchGFX", "S", "01", "002", "A", "", "Release type: S for productcodeVersion not allowed for template builds")]
        [InlineData("TouchGFX", "R", "1", "002", "A", "", "Configuration productcodeVersion majorVersion not 2 digits")]
        [InlineData("TouchGFX", "R", "01", "02", "A", "", "Configuration productcodeVersion minorVersion not 3 digits")]
        [InlineData("TouchGFX", "R", "01", "002", "3", "", "Configuration productcodeVersion releaseLabel not valid 3")]
        [InlineData("TouchGFX_Oxpecker", "R", "01", "002", "A", BootloaderPaths, "Constants: some values not initialized properly - check Config.xml file")]
        [InlineData("TouchGFX", "R", "01", "002", "A", "<PathDef><Name>otherPath</Name><Value>x</Value></PathDef>", "Unknown constant encountered in Config.xml file")]
        [InlineData("Neither", "R", "01", "002", "A", "", "Constants: Internal Error: touchgfx folder not found dir")]
        public void Process_throws_on_a_broken_template_or_root_without_TouchGFX(string guiFolder, string type, string major, string minor, string label, string extraPaths, string message)
        {
            string root = MakeRoot(guiFolder, 0x100, 0x200, null);
            WriteConfig(root, extraPaths, VersionDef("productcodeVersion", type, major, minor, label) + VersionDef("combinedcodeVersion"));

            // The messages are compared exactly, so any change to their wording in PackageBin
            // breaks these rows.
            Exception ex = Assert.Throws<Exception>(() => new PackageBin(root).Process());
            Assert.Equal(message, ex.Message);
        }

        [Theory]
        [InlineData("bootloader 7\nproject x\ncombined 3\n", 0x100, 0x200)]
        [InlineData("bootloader 7\nproject 12\ncombined 3\n", 0, 0x200)]
        [InlineData("bootloader 7\nproject 12\ncombined 3\n", 0x100, 0)]
        public void Process_returns_error_on_bad_version_or_missing_bin(string versionFile, int bootloaderLength, int projectLength)
        {
            string root = MakeRoot("TouchGFX_Oxpecker", bootloaderLength, projectLength, versionFile);

            // The rows cover a non-numeric project version, a missing bootloader.bin and a missing
            // project.bin, in that order.
            Assert.Equal(RetCode.Error, new PackageBin(root).Process());
        }
    }
}
