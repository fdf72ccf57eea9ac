/*
 * Works out the three hex output names and the hex and bin paths for one package, either from a
 * plain version file or from the names a template configuration produced. Without a template, the
 * first three lines of the version file each give a decimal version that is formatted into the
 * default name. With one, the file is not read, the versions stay 0 and the root is the
 * configuration folder. PackageBin reads every result through the getters after construction.
 */
using System;
using System.IO;
namespace Oxpecker_Package_Tool
{
    public class OxVersion
    {
        private string _bootloaderHexFileName;
        private string _productCodeHexFileName;
        private string _combinedHexFileName;

        private string _bootloaderHexFilePath;
        private string _productCodeHexFilePath;
        private string _combinedHexFilePath;

        private string _bootloaderBinFilePath;
        private string _productCodeBinFilePath;

        private string _rootPath;

        /// <summary>
        /// "na" and 0 remain in the template case, where the version file is not read.
        /// </summary>
        private string _bootloader_ver = "na";
        private string _product_ver = "na";
        private string _combined_ver = "na";

        private short _bootloader_ver_dec = 0;
        private short _product_ver_dec = 0;
        private short _combined_ver_dec = 0;

        public OxVersion(string versionfilepath, Constants constants)
        {

            // The version file only matters without a template, so its absence is fatal only then.
            if (!File.Exists(versionfilepath) && !constants.IsTemplateConfigurationValid)
            {
                Console.WriteLine("Error: bad folder path : " + versionfilepath);
                throw new Exception("File Not found");
            }
            if (constants.PackType == Constants.PackageType.unknown)
            {
                throw new Exception("OxVersion: Internal Error: Bad packagetype");
            }
            try
            {
                short version_dec = 0;
                // Each of the first three lines must hold a space-separated second field that
                // parses as a 16-bit decimal, e.g. "bootloader 7" gives 7. A missing line, a
                // double space or a non-numeric field throws, either "version error" or from the
                // split.
                if (!constants.IsTemplateConfigurationValid)
                {
                    FileInfo version_file = new FileInfo(versionfilepath); // check version file existence

                    // The version file's folder becomes the root for all output paths.
                    _rootPath = version_file.DirectoryName;
                    using (StreamReader version_file_rd = new StreamReader(versionfilepath))
                    {
                        _bootloader_ver = version_file_rd.ReadLine();
                        _bootloader_ver = _bootloader_ver.Split(' ')[1];
                        if (!Int16.TryParse(_bootloader_ver, out version_dec))
                        {
                            Console.WriteLine("Error: Bad bootloader version: " + _bootloader_ver);
                            throw new Exception("version error");
                        }

                        _bootloader_ver_dec = version_dec;

                        _product_ver = version_file_rd.ReadLine();
                        _product_ver = _product_ver.Split(' ')[1];
                        if (!Int16.TryParse(_product_ver, out version_dec))
                        {
                            Console.WriteLine("Error: Bad project version: " + _product_ver);
                            throw new Exception("version error");
                        }
                        _product_ver_dec = version_dec;

                        _combined_ver = version_file_rd.ReadLine();
                        _combined_ver = _combined_ver.Split(' ')[1];
                        if (!Int16.TryParse(_combined_ver, out version_dec))
                        {
                            Console.WriteLine("Error: Bad combined version: " + _combined_ver);
                            throw new Exception("version error");
                        }
                        _combined_ver_dec = version_dec;
                        version_file_rd.Close();
                    }
                }

                if (constants.IsTemplateConfigurationValid)
                {
                    // Template names come unchanged from Constants, which throws if no template
                    // was processed.
                    _rootPath = constants.TemplateConfigurationFileDir;
                    _bootloaderHexFileName = constants.TemplatebootloaderHexFileName();
                    _productCodeHexFileName = constants.TemplateproductcodeHexFileName();
                    _combinedHexFileName = constants.TemplatecombinedcodeHexFileName();

                }
                else
                {
                    // The "00" format pads to at least two digits: 7 gives 07 and 123 stays 123.
                    _bootloaderHexFileName = constants.BootloaderFilePrefix + _bootloader_ver_dec.ToString("00") + constants.BootloaderFileSuffix;
                    _productCodeHexFileName = constants.ProductCodeFilePrefix + _product_ver_dec.ToString("00") + constants.ProductCodeFileSuffix;
                    _combinedHexFileName = constants.CombinedFilePrefix + _combined_ver_dec.ToString("00") + constants.CombinedFileSuffix;
                }
                // Hex paths are root\Release\hex\<name> and bin paths root\Release\bin\<fixed
                // name>; nothing here checks that the files exist.
                _bootloaderHexFilePath = System.IO.Path.Combine(System.IO.Path.Combine(RootPath, constants.HexOutputSubPath), _bootloaderHexFileName);
                _productCodeHexFilePath = System.IO.Path.Combine(System.IO.Path.Combine(RootPath, constants.HexOutputSubPath), _productCodeHexFileName);
                _combinedHexFilePath = System.IO.Path.Combine(System.IO.Path.Combine(RootPath, constants.HexOutputSubPath), _combinedHexFileName);
                _bootloaderBinFilePath = System.IO.Path.Combine(System.IO.Path.Combine(RootPath, constants.BinaryOutputSubPath), constants.BootloaderBinFileName);
                _productCodeBinFilePath = System.IO.Path.Combine(System.IO.Path.Combine(RootPath, constants.BinaryOutputSubPath), constants.ProductCodeBinFileName);

            }
            catch (Exception ex)
            {
                // Rethrows with the message only, so callers see a plain Exception.
                throw new Exception(ex.Message);
            }
        }

        public string BootloaderHexFileName
        {
            get { return _bootloaderHexFileName; }
        }

        public string ProductCodeHexFileName
        {
            get { return _productCodeHexFileName; }
        }

        public string CombinedHexFileName
        {
            get { return _combinedHexFileName; }
        }
        public string BootloaderHexFilePath
        {
            get { return _bootloaderHexFilePath; }
        }

        public string ProductCodeHexFilePath
        {
            get { return _productCodeHexFilePath; }
        }

        public string CombinedHexFilePath
        {
            get { return _combinedHexFilePath; }
        }

        public short BootloaderVersion_Dec
        {
            get { return _bootloader_ver_dec; }
        }

        public short ProductVersion_Dec
        {
            get { return _product_ver_dec; }
        }

        public short CombinedVersion_Dec
        {
            get { return _combined_ver_dec; }
        }

        public string BootloaderBinFilePath
        {
            get { return _bootloaderBinFilePath; }
        }

        public string ProductCodeBinFilePath
        {
            get { return _productCodeBinFilePath; }
        }

        public string RootPath
        {
            get { return _rootPath; }
        }
    }
}
