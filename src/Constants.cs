/*
 * Decides which kind of package a root folder holds, from which of two subfolders exists. It also
 * supplies the fixed file names, prefixes and output subpaths that OxVersion and PackageBin build
 * paths from. When an XML template configuration sits in the root, processTemplateConfig
 * deserializes it, marks each entry it meets in the _configAttributeStatus flags and composes the
 * three template hex names. Otherwise initConfigStatus marks every flag as set and the default
 * names apply. The constructor ends by asking getConfigStatus whether every required flag is set,
 * so a Constants object only exists once the package type is known and the configuration has
 * passed its checks. The trailing classes are the XML shapes the serializer maps the file onto.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Oxpecker_Package_Tool
{
    /*! \brief constant for the packaging tool */
    public class Constants
    {
        //Constants specified for Oxpecker
        /// <summary>
        /// The vendor-package flag is forced on in processTemplateConfig so the bootloader name
        /// never comes from a version entry for vendor packages; these three prefixes start the
        /// template file names built there.
        /// </summary>
        private const string _ofcbootloaderPrefixString = "BAAFI";
        private const string _ofcproductCodePrefixString = "PAAFI";
        private const string _ofccombinedcodePrefixString = "CAAFI";

        //*****************Editables*********************/
        /// <summary>
        /// Default names are prefix + two-digit decimal version + suffix, e.g. version 7 gives
        /// BAAFIS00-002-R07M0.hex.
        /// </summary>
        private const string _bootloaderFilePrefix = "BAAFIS00-002-R"; //Type(2)Version(2)LCRelease(2)-SVN No(3)
        private const string _productCodeFilePrefix = "PAAFIS00-002-R";
        private const string _combinedFilePrefix = "CAAFIS00-002-R";

        private const string _bootloaderFileSuffix = "M0.hex";
        private const string _productCodeFileSuffix = "M0.hex";
        private const string _combinedFileSuffix = "M0.hex";
        //*********************************************/

        private const string _oxpeckerversionFile = "Oxpecker_version.txt";
        /// <summary>
        /// Relative to the root folder; OxVersion combines these with the root path, e.g.
        /// root\Release\hex\&lt;hex name&gt; and root\Release\bin\bootloader.bin.
        /// </summary>
        private const string _binoutfoldersubpath = @"Release\bin";
        private const string _hexoutputsubpath = @"Release\hex";
        private const string _bootloaderBinFileName = "bootloader.bin";
        private const string _productCodeBinFileName = "project.bin";

        /// <summary>
        /// When this file exists in the root folder, its names replace the version-file names and
        /// the defaults above are not used.
        /// </summary>
        private const string _templateConfigurationFileName = @"OxpeckerTemplateConfig.xml";
        /// <summary>
        /// True only after a template file was found and processed; it gates the
        /// Template...HexFileName methods and tells OxVersion not to read the version file.
        /// </summary>
        private bool _templateConfigurationValid;

        /// <summary>
        /// Built in processTemplateConfig from VersionDef entries and left null when no template
        /// file exists; for vendor packages the bootloader one is overwritten at the end of
        /// processing.
        /// </summary>
        private string _templatebootloaderHexFileName;
        private string _templateproductcodeHexFileName;
        private string _templatecombinedcodeHexFileName;
        /// <summary>
        /// Set only on the template path; OxVersion uses it as the root for the output paths
        /// instead of the version file's folder.
        /// </summary>
        private string _templateConfigurationFileDir;

        private PackageType _packagetype;
        /// <summary>
        /// Each member indexes _configAttributeStatus; ConfigAttributeCount must stay last because
        /// it sizes the array and bounds every loop over it.
        /// </summary>
        private enum ConfigAttributes
        {
            bootloaderHexPath = 0,
            productcodeHexPath,
            combinedcodeHexPath,
            bootloaderbinFile,
            projectbinFile,
            bootloaderVersion,
            productcodeVersion,
            combinedcodeVersion,
            ConfigAttributeCount,
        };
        public enum PackageType
        {
            unknown = 0,
            zebrapkg,
            vendorpkg,
        };

        /// <summary>
        /// The label and suffix lists are not read; ReleaseTypeRuleCheck uses only
        /// NotTemplateReleaseTypeList.
        /// </summary>
        private string[] NotTemplateReleaseTypeList = { "S" }; //Never allowed
        private string[] NotTemplateReleaseLabelList = { "N" };//Notallowed for Product,combined
        private string[] NotTemplateSuffixLabelList = { "M" };//Notallowed for Product,combined

        /// <summary>
        /// One flag per attribute saying the value was supplied or defaulted; read only by
        /// getConfigStatus.
        /// </summary>
        private bool[] _configAttributeStatus = new bool[(int)ConfigAttributes.ConfigAttributeCount];
        /*! \brief constructor */
        /*! \param[in] rootfolder - root folder to check if this a touchgfx package folder not */
        /*! \param[out] this - constructed touchgfx generated package and confitemplate are made known to tool */
        public Constants(string rootfolder)
        {
            _packagetype = PackageType.unknown;
            string touchgfxformalsuffix = @"TouchGFX";
            string touchgfxGuisuffix = @"TouchGFX_Oxpecker";
            string templateConfigurationFile;
            string vendorpkgcode = Path.Combine(rootfolder, touchgfxformalsuffix);
            string zebrapkgcode = Path.Combine(rootfolder, touchgfxGuisuffix);
            templateConfigurationFile = Path.Combine(rootfolder, _templateConfigurationFileName);
            // Vendor is tested first, so a root holding both subfolders is treated as vendorpkg.
            if (Directory.Exists(vendorpkgcode))
            {
                _packagetype = PackageType.vendorpkg;
            }
            else if (Directory.Exists(zebrapkgcode))
            {
                _packagetype = PackageType.zebrapkg;
            }
            if (_packagetype == PackageType.unknown)
            {
                // Only these two subfolder names are recognised; any other layout stops
                // construction here.
                throw new Exception("Constants: Internal Error: touchgfx folder not found dir");
            }


            // The template file's presence alone chooses the path: flags start cleared and must
            // each be set by an entry in the file, and any parse or rule error propagates out of
            // the constructor.
            if (File.Exists(templateConfigurationFile))
            {
                _templateConfigurationFileDir = rootfolder;
                initConfigStatus(false);
                processTemplateConfig(templateConfigurationFile , _packagetype);
                _templateConfigurationValid = true;
            }
            else //Default offline values
            {
                // Without a template every flag counts as set, so the status check below always
                // passes in this branch.
                initConfigStatus(true);
                _templateConfigurationValid = false;
            }

            // Runs for both branches; on the template path it fails when the file left a required
            // entry unmarked, e.g. a zebrapkg file with no bootloaderBinFile path entry.
            if (!getConfigStatus(_packagetype))
            {
                throw new Exception("Constants: some values not initialized properly - check Config.xml file");
            }

        }

        public bool IsTemplateConfigurationValid
        {
            get
            {
                return _templateConfigurationValid;
            }
        }

        public string TemplateConfigurationFileDir
        {
            get
            {
                return _templateConfigurationFileDir;
            }
        }

        public PackageType PackType
        {
            get
            {
                return _packagetype;
            }
        }

        /// <summary>
        /// Each of these three throws unless a template file was processed, so callers must check
        /// IsTemplateConfigurationValid first; a name can still be null when its VersionDef entry
        /// was absent but a PathDef with the same name set the flag.
        /// </summary>
        public string TemplatebootloaderHexFileName()
        {
            if (!IsTemplateConfigurationValid)
                throw new Exception("TemplatebootloaderhexFileName not valid");
            return _templatebootloaderHexFileName;
        }
        public string TemplateproductcodeHexFileName()
        {
            if (!IsTemplateConfigurationValid)
                throw new Exception("TemplateproductcodehexFileName not valid");
            return _templateproductcodeHexFileName;
        }
        public string TemplatecombinedcodeHexFileName()
        {
            if (!IsTemplateConfigurationValid)
                throw new Exception("TemplatecombinedcodehexFileName not valid");
            return _templatecombinedcodeHexFileName;
        }

        public string BootloaderFilePrefix
        {
            get { return _bootloaderFilePrefix; }
        }

        public string ProductCodeFilePrefix
        {
            get { return _productCodeFilePrefix; }
        }

        public string CombinedFilePrefix
        {
            get { return _combinedFilePrefix; }
        }

        public string BootloaderFileSuffix
        {
            get { return _bootloaderFileSuffix; }
        }

        public string ProductCodeFileSuffix
        {
            get { return _productCodeFileSuffix; }
        }

        public string CombinedFileSuffix
        {
            get { return _combinedFileSuffix; }
        }

        public string OxpeckerVersionFile
        {
            get { return _oxpeckerversionFile; }
        }

        public string BinaryOutputSubPath
        {
            get { return _binoutfoldersubpath; }
        }

        public string HexOutputSubPath
        {
            get { return _hexoutputsubpath; }
        }
        public string BootloaderBinFileName
        {
            get { return _bootloaderBinFileName; }
        }

        public string ProductCodeBinFileName
        {
            get { return _productCodeBinFileName; }
        }

        /// <summary>
        /// Sets every flag to useDefaults: true for the default path, false before a template file
        /// is read so that only entries present in the file count.
        /// </summary>
        private void initConfigStatus(bool useDefaults = true)
        {
            for (int i = 0; i < (int)ConfigAttributes.ConfigAttributeCount; i++)
            {
                if (!useDefaults)
                    _configAttributeStatus[i] = false;
                else
                {
                    _configAttributeStatus[i] = true;
                }
            }
        }

        /// <summary>
        /// Scans the flags in enum order and stops at the first unset one, while a vendorpkg skips
        /// the three bootloader flags via continue. The result is true only when the loop ran to
        /// ConfigAttributeCount with no break. Example: a zebrapkg with only bootloaderVersion
        /// unset breaks at index 5 and returns false; the same flags for vendorpkg return true.
        /// </summary>
        public bool getConfigStatus(PackageType packtype)
        {
            int configidx = 0;
            bool configstatus = false;
            for (configidx = 0; configidx < (int)ConfigAttributes.ConfigAttributeCount; configidx++)
            {
                if (!_configAttributeStatus[configidx])
                {
                    if (packtype == PackageType.vendorpkg &&
                       ( (configidx == (int)ConfigAttributes.bootloaderHexPath)
                           || (configidx == (int)ConfigAttributes.bootloaderbinFile) ||
                         (configidx == (int)ConfigAttributes.bootloaderVersion)))
                  { continue;} // special case - as vendor will never have a bootloader - or a bootloader version or a bootloader config
                    break;
                }
            }
            if (configidx == (int)ConfigAttributes.ConfigAttributeCount)
                configstatus = true;
            return configstatus;
        }

        /// <summary>
        /// Accepts only a one-character release type whose character is not numeric and not in
        /// NotTemplateReleaseTypeList, so "A" passes while "S", "1" and "AB" throw.
        /// </summary>
        private void ReleaseTypeRuleCheck(string releasetype, string name)
        {
            bool res = false;
            string msgstring = "Release type: " + releasetype + " for " + name + " not allowed for template builds";
            // One char - is it in the list
            for (int i = 0; i < NotTemplateReleaseTypeList.Length; i++)
            {
                if (releasetype == NotTemplateReleaseTypeList[i])
                {
                    res = true;
                    break;
                }
            }
            if (releasetype.Length != 1)
                res = true;
            if (char.IsNumber(releasetype[0]))
                res = true; // firse char is a number
            if(res)
                throw new Exception(msgstring);
        }
        /// <summary>
        /// Requires exactly two characters, all digits: "01" passes, "1" and "0A" throw.
        /// </summary>
        private void MajorVersionRuleCheck(string majorVersion, string name)
        {
            if (majorVersion.Length != 2 || !System.Text.RegularExpressions.Regex.IsMatch(majorVersion, @"^\d+$"))
            {
                string strerror = "Configuration " + name + " majorVersion not 2 digits";
                throw new Exception(strerror);
                // Should be 2 chars, both numbers
            }
        }

        /// <summary>
        /// Same rule with three digits: "002" passes, "02" throws.
        /// </summary>
        private void MinorVersionRuleCheck(string minorVersion, string name)
        {
            if (minorVersion.Length != 3 || !System.Text.RegularExpressions.Regex.IsMatch(minorVersion, @"^\d+$"))
            {
                string strerror = "Configuration " + name + " minorVersion not 3 digits";
                // Should be 3 chars, all numbers
                throw new Exception(strerror);
            }
        }

        /// <summary>
        /// Requires a single letter: "R" passes, "7" and "RC" throw.
        /// </summary>
        private void ReleaseLabelCheck(string releaseLabel, string name)
        {
            bool res = false;
            string msgstring = "Configuration " + name + " releaseLabel not valid "+ releaseLabel;
            if (releaseLabel.Length != 1)
                res =  true;
            if (!char.IsLetter(releaseLabel[0]))
                res = true; // firse char is a number
            if (res)
                throw new Exception(msgstring);

        }
        /// <summary>
        /// Fills the flags and template names from the XML file; called only from the constructor,
        /// after initConfigStatus(false) has cleared every flag.
        /// </summary>
        private void processTemplateConfig(string templateConfigFilePath, PackageType packagetype)
        {
            if (packagetype == PackageType.unknown)
            {
                throw new Exception("Constants: Internal Error : Bad packagetype");
            }

            if (!File.Exists(templateConfigFilePath))
            {
                throw new Exception("templateConfigFile not found");
            }

            // FileShare.ReadWrite lets the file be opened while another program holds it open for
            // writing.
            FileStream fs = new FileStream(templateConfigFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            XmlSerializer xs = new XmlSerializer(typeof(OxPackConfig));
            OxPackConfig ox = null;
            try
            {
                // DTD processing is prohibited and no resolver is set, so the reader follows no
                // external references while parsing.
                ox = (OxPackConfig)xs.Deserialize(XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }));
            }
            catch (Exception ex)
            {
                // Only the message survives; callers receive a plain Exception, e.g. for an
                // unclosed tag.
                throw new Exception(ex.Message); // Let the caller deal with this exceptin - Eg. Bad configfile visual studio if any char tag open close is off
            }

            finally
            {
                // Runs whether or not deserialization succeeded, releasing the file before any
                // entry is processed.
                fs.Close();
            }

            VersionDef[] versions =  ox.VersionDef;
            PathDef[] paths = ox.PathDef;
            // Only the Name of each PathDef is used: it marks the matching flag, and its Value is
            // not read here. A duplicate name just sets the flag again, while an unrecognised name
            // aborts the whole load.
            foreach (PathDef path in paths )
            {
                switch (path.Name)
                {
                    case "bootloaderHexFolderPath":
                        _configAttributeStatus[(int)ConfigAttributes.bootloaderHexPath] = true;
                        break;

                    case "productcodeHexFolderPath":
                        _configAttributeStatus[(int)ConfigAttributes.productcodeHexPath] = true;
                        break;
                    case "combinedHexFolderPath":
                        _configAttributeStatus[(int)ConfigAttributes.combinedcodeHexPath] = true;
                        break;
                    case "bootloaderBinFile":
                        _configAttributeStatus[(int)ConfigAttributes.bootloaderbinFile] = true;
                        break;
                    case "projectBinFile":
                        _configAttributeStatus[(int)ConfigAttributes.projectbinFile] = true;
                        break;
                    case "bootloaderVersion":
                        _configAttributeStatus[(int)ConfigAttributes.bootloaderVersion] = true;
                        break;
                    case "productcodeVersion":
                        _configAttributeStatus[(int)ConfigAttributes.productcodeVersion] = true;
                        break;
                    case "combinedcodeVersion":
                        _configAttributeStatus[(int)ConfigAttributes.combinedcodeVersion] = true;
                        break;
                    default:
                        throw new Exception("Unknown constant encountered in Config.xml file");
                }
            }
            // A VersionDef marks its flag and builds one template name by plain concatenation,
            // e.g. ReleaseType A, MajorVersion 01, MinorVersion 002, ReleaseLabel R, Version 03,
            // SuffixLabel M, SuffixVersion 0 gives PAAFIA01-002-R03M0.hex for productcodeVersion.
            // A later duplicate overwrites the earlier name, and names outside the three cases set
            // nothing but are still rule-checked.
            foreach (VersionDef version in versions)
            {
                switch (version.Name)
                {
                    case "bootloaderVersion":
                        _configAttributeStatus[(int)ConfigAttributes.bootloaderVersion] = true;
                        _templatebootloaderHexFileName = _ofcbootloaderPrefixString + version.ReleaseType + version.MajorVersion + "-" + version.MinorVersion + "-" + version.ReleaseLabel + version.Version + version.SuffixLabel + version.SuffixVersion + ".hex";
                        break;
                    case "productcodeVersion":
                        _configAttributeStatus[(int)ConfigAttributes.productcodeVersion] = true;
                        _templateproductcodeHexFileName = _ofcproductCodePrefixString + version.ReleaseType + version.MajorVersion + "-" + version.MinorVersion + "-" + version.ReleaseLabel + version.Version + version.SuffixLabel + version.SuffixVersion + ".hex";
                        break;
                    case "combinedcodeVersion":
                        _configAttributeStatus[(int)ConfigAttributes.combinedcodeVersion] = true; 
                        _templatecombinedcodeHexFileName = _ofccombinedcodePrefixString + version.ReleaseType + version.MajorVersion + "-" + version.MinorVersion + "-" + version.ReleaseLabel + version.Version + version.SuffixLabel + version.SuffixVersion + ".hex";
                        break;
                }
                //Additional checks

                ReleaseTypeRuleCheck(version.ReleaseType,version.Name);
                // These checks run after the name was stored, but any failure throws out of the
                // constructor, so no Constants object keeps a name that failed them.
                MajorVersionRuleCheck(version.MajorVersion,version.Name);
                MinorVersionRuleCheck(version.MinorVersion, version.Name);
                ReleaseLabelCheck(version.ReleaseLabel,version.Name);

            }
            // PackageBin writes the bootloader hex under this name and deletes it after combining
            // for vendor packages.
            if (packagetype == PackageType.vendorpkg)
            {
                _configAttributeStatus[(int)ConfigAttributes.bootloaderVersion] = true;
                _templatebootloaderHexFileName = "vendorRmLater.0.hex";
            }
        }

    }
}

/// <summary>
/// Shape of one Versions/VersionDef element; all values stay strings, and an element missing from
/// the XML is left null by the serializer.
/// </summary>
[Serializable]
public class VersionDef
{
    [XmlElement("Name")]
    public string Name { set; get; }
    [XmlElement("ReleaseType")]
    public string ReleaseType { set; get; }
    [XmlElement("MajorVersion")]
    public string MajorVersion { set; get; }
    [XmlElement("MinorVersion")]
    public string MinorVersion { set; get; }
    [XmlElement("ReleaseLabel")]
    public string ReleaseLabel { set; get; }
    [XmlElement("Version")]
    public string Version { set; get; }
    [XmlElement("SuffixLabel")]
    public string SuffixLabel { set; get; }
    [XmlElement("SuffixVersion")]
    public string SuffixVersion { set; get; }
}

/// <summary>
/// Shape of one Paths/PathDef element; only Name is consumed by processTemplateConfig.
/// </summary>
[Serializable]
public class PathDef
{
    [XmlElement("Name")]
    public string Name { set; get; }
    [XmlElement("Value")]
    public string Value { set; get; }
}

/// <summary>
/// Root element OxPackConfig with a Paths list and a Versions list, each item wrapped as PathDef or
/// VersionDef.
/// </summary>
[Serializable]
[XmlRoot("OxPackConfig")]
public class OxPackConfig
{
    [XmlArray("Paths")]
    [XmlArrayItem("PathDef", typeof(PathDef))]
    public PathDef[] PathDef { set; get; }

    [XmlArray("Versions")]
    [XmlArrayItem("VersionDef", typeof(VersionDef))]
    public VersionDef[] VersionDef { set; get; }
}
