/*
 * Loads XML system settings and offers them as string, bool and int lookups. SysSettingsParser
 * reads the SMBIOS platform ID once in its constructor, then picks platform elements named "any"
 * or that ID, with platform-specific values overriding "any" values. The result goes into
 * _sysSettings for the GetValue methods. SysSosSettingsParser is a lock-guarded singleton that
 * merges a base file and an override file found from the executable's path, and also builds an OS
 * mapping list. In release builds, a file that fails UpdateChecker.verifyManifest is not read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Utilities
{
    /// <summary>
    /// One name/value pair taken from a setting element.
    /// </summary>
    class Settings
    {
        public string Name { set; get; }
        public string Value { set; get; }
    };

    /// <summary>
    /// All settings under one platform element.
    /// </summary>
    class Platform
    {
        public List<Settings> PFSettings { set; get; }
    };

    public class WimInfo
    {
        public string Signature { get; set; }
        public string Url { get; set; }
    }

    public class OSInfo
    {
        public int Index { get; set; }
        public string Code { get; set; }
        public string SubCode { get; set; }
        public List<string> Locales { get; set; }
        public List<WimInfo> Wim { get; set; }

        /// <summary>
        /// Equality uses only Code, SubCode and Index, and requires the exact same runtime type.
        /// Locales and Wim are ignored, which lets ParseOSMapping drop duplicate entries with
        /// List.Contains.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            var other = obj as OSInfo;
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            return string.Equals(this.Code, other.Code)
                   && string.Equals(this.SubCode, other.SubCode)
                   && this.Index == other.Index;
        }

        public override int GetHashCode()
        {
            // Built from the same three fields as Equals, so equal objects hash equal; e.g. Code
            // "a", SubCode null and Index 2 give "a::2".
            return string.Format("{0}:{1}:{2}", Code, SubCode, Index).GetHashCode();
        }
    };

    public abstract class SysSettingsParser
    {
        protected const string AnyPlatform = "any";
        protected const string Name = "name";
        protected const string Setting = "setting";
        /// <summary>
        /// Remembered by Parse(file) and reused by Reload.
        /// </summary>
        protected string _file;
        protected String _platform;
        protected Dictionary<string, string> _anySettings;
        protected Dictionary<string, string> _spSettings;
        /// <summary>
        /// Merged settings read by GetValue. It stays null until a parse yields at least one
        /// setting, and a parse that yields none leaves the earlier settings in place.
        /// </summary>
        protected ConcurrentDictionary<string, string> _sysSettings;

        public SysSettingsParser()
        {
            // Falls back to "any" when no platform ID is found, so both queries then select the
            // same elements.
            _platform = SMbios_utils.getPlatformID();
            if (!string.IsNullOrEmpty(_platform))
            {
                _platform = _platform.ToLower();
            }
            else
            {
                _platform = AnyPlatform;
            }
        }

        /// <summary>
        /// A null or blank file keeps the previous _file. Platform-specific values go in first, and
        /// "any" values only fill names still missing; e.g. any timeout=10, retry=3 plus platform
        /// timeout=5 give timeout=5, retry=3. If QuerySettings returns null, the foreach throws,
        /// the catch logs it, and the method returns false.
        /// </summary>
        protected virtual bool Parse(string file = null)
        {
            if (!string.IsNullOrWhiteSpace(file))
            {
                _file = file;
            }
            Log.Debug("SysSettingsParser file: " + _file);
            if (!File.Exists(_file))
            {
                Log.Warn("SysSettingsParser file not existed: " + _file);
                return false;
  
            }
            if (Utils.IsReleaseBuild() && !UpdateChecker.verifyManifest(_file))
            {
                Log.Error("Failed to pass system settings file signature checking: " + _file);
                return false;
            }

            try
            {
                XDocument doc = XDocument.Load(_file);

                List<Platform> anySettings = QuerySettings(doc, AnyPlatform);
                List<Platform> spSettings = QuerySettings(doc, _platform);
                Dictionary<string, string> settingsDict = new Dictionary<string, string>();
                foreach (var p in spSettings)
                {
                    foreach (var s in p.PFSettings)
                    {
                        settingsDict[s.Name] = s.Value;
                    }
                }

                foreach (var p in anySettings)
                {
                    foreach (var s in p.PFSettings)
                    {
                        if (!settingsDict.ContainsKey(s.Name))
                        {
                            settingsDict[s.Name] = s.Value;
                        }
                    }
                }

                if (settingsDict != null && settingsDict.Count > 0)
                {
                    _sysSettings = new ConcurrentDictionary<string, string>(settingsDict);
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to parse system settings, exception: " + e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both dictionaries are rebuilt on every call. Files are read base first, then override,
        /// and the indexer lets later values win within each group. Missing, rejected or unparsable
        /// files are logged and skipped, so the method always returns true.
        /// </summary>
        protected virtual bool Parse(string baseSettingsPath, string overrideSettingsPath)
        {
            _anySettings = new Dictionary<string, string>();
            _spSettings = new Dictionary<string, string>();
            Dictionary<string, string> totalSettings = new Dictionary<string, string>();
            var files = new List<string> { baseSettingsPath, overrideSettingsPath };

            foreach (var file in files)
            {
                if (!File.Exists(file))
                {
                    Log.Warn("SysSettingsParser file not existed: " + file);
                }
                else if (Utils.IsReleaseBuild() && !UpdateChecker.verifyManifest(file))
                {
                    Log.Error("Failed to pass system settings file signature checking: " + file);
                }
                else
                {
                    try
                    {
                        XDocument doc = XDocument.Load(file);
                        var anySettings = QuerySettings(doc, AnyPlatform);
                        foreach (var p in anySettings)
                        {
                            foreach (var s in p.PFSettings)
                            {
                                _anySettings[s.Name] = s.Value;
                            }
                        }

                        var spSettings = QuerySettings(doc, _platform);
                        foreach (var p in spSettings)
                        {
                            foreach (var s in p.PFSettings)
                            {
                                _spSettings[s.Name] = s.Value;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Failed to parse system settings, exception: " + e);                       
                    }
                }
            }
            if (totalSettings != null)
            {
                if (_anySettings != null)
                {
                    // totalSettings is still empty here, so this only copies _anySettings, and
                    // ToDictionary cannot meet a duplicate key.
                    totalSettings = totalSettings.Concat(_anySettings).ToDictionary(x => x.Key, x => x.Value);
                }

                if (_spSettings != null)
                {
                    // Platform-specific values overwrite "any" values. For example, base any x=1,
                    // override any x=2 and base platform x=3 yield x=3.
                    foreach (var setting in _spSettings)
                    {
                        totalSettings[setting.Key] = setting.Value;
                    }
                }
            }
            if(totalSettings != null && totalSettings.Count > 0)
            {
                _sysSettings = new ConcurrentDictionary<string, string>(totalSettings);
            }
            return true;
        }


        /// <summary>
        /// Follows Root/Object/settings/platform in the root's default namespace. The name
        /// attribute is compared exactly, and the constructor lowercases the platform ID, so
        /// platform names in the file must be lowercase to match.
        /// </summary>
        private List<Platform> QuerySettings(XDocument doc, string platform)
        {
            XElement rootElement = doc.Root;
            XNamespace defaultNs = rootElement.GetDefaultNamespace();

            IEnumerable<Platform> settings = null;
            try
            {
                settings = doc.Root.Element(defaultNs + "Object").Element(defaultNs + "settings").Elements(defaultNs + "platform").Where(e => (string)e.Attribute(Name) == platform).Select(e => new Platform
                {
                    PFSettings = (e.Elements(defaultNs + Setting).Select(r => new Settings
                    {
                        Name = (string)r.Attribute(Name),
                        Value = r.Value
                    }).ToList())
                });
            }
            catch(Exception e)
            {
                settings = null;
                Log.Error("QuerySettings exception: " + e);
            }
            
            if (settings != null)
            {
                return settings.ToList();
            }
            return null;
        }

        public virtual void Reload()
        {
            // The result of Parse is discarded; a failed reload keeps the current settings.
            if (File.Exists(_file))
            {
                Parse(_file);
            }
        }

        public string GetValue(string key)
        {
            return GetValue(key, null);
        }

        public string GetValue(string key, string defaultVal)
        {
            // Returns defaultVal for a null or empty key, before any settings load, or when the
            // key is absent.
            if (!string.IsNullOrEmpty(key) && _sysSettings != null && _sysSettings.ContainsKey(key))
            {
                return _sysSettings[key];
            }

            return defaultVal;
        }

        public bool GetBoolValue(string key, bool defaultVal)
        {
            bool val = defaultVal;
            string valStr = GetValue(key, null);
            if (valStr != null)
            {
                // A failed TryParse sets val to false, so defaultVal must be restored.
                // bool.TryParse accepts only "true" or "false" in any case, so "yes" gives the
                // default.
                if (!bool.TryParse(valStr, out val))
                {
                    val = defaultVal;
                }
            }
            return val;
        }

        public int GetIntValue(string key, int defaultVal)
        {
            int val = defaultVal;
            string valStr = GetValue(key, null);
            if (valStr != null)
            {
                // A failed TryParse sets val to 0, so defaultVal is restored; "12" gives 12, while
                // "1.5" or a number beyond int range gives the default.
                if (!int.TryParse(valStr, out val))
                {
                    val = defaultVal;
                }
            }
            return val;
        }
    };

    public class SysSosSettingsParser : SysSettingsParser
    {
        private static SysSosSettingsParser _instance = null;
        private static readonly object _mutex = new object();
        /// <summary>
        /// Set by the static constructor from the executable's location and changed by
        /// ReSetFilePath or ReSetFile. A change only takes effect at the next Reload.
        /// </summary>
        public static string Base_Sys_Settings_Sos_Path;
        public static string Debug_Sys_Settings_Sos_Path;
        private const string BaseFileName = "sys_settings_sos.xml";
        private const string DebugFileName = "data\\sys_settings_sos.xml";
        public const string OSRI_TOOL_MIN_VERSION_NAME = "osritool.minversion";
        public const string OSRI_TOOL_COSRI_LOCALES_EXCLUDE_NAME = "cosri.locales.excluded";
        public const string OSRI_TOOL_SOS_Drivers_EXCLUDE_NAME = "sos.drivers.exclude";
 
        protected List<OSInfo> _OSMaps;

        static void InitalConfigPath()
        {
            // The path names the executable file, so Parent is its folder and Root its drive. For
            // example, C:\tools\app.exe yields C:\tools\sys_settings_sos.xml and
            // C:\data\sys_settings_sos.xml.
            DirectoryInfo di = new DirectoryInfo(GetCurrentProcessFileName());
            Base_Sys_Settings_Sos_Path = Path.Combine(di.Parent.FullName, BaseFileName);
            Debug_Sys_Settings_Sos_Path = Path.Combine(di.Root.FullName, DebugFileName);
        }

        public static string GetCurrentProcessFileName()
        {
            return System.Diagnostics.Process.GetCurrentProcess()?.MainModule?.FileName;
        }

        /// <summary>
        /// Runs before the first use of the class, so both paths are set before GetInstace builds
        /// the instance.
        /// </summary>
        static SysSosSettingsParser()
        {
            InitalConfigPath();
        }

        protected SysSosSettingsParser()
        {
            // The base constructor has already read the platform ID, which Reload's queries need.
            Reload();
        }

        /// <summary>
        /// Double-checked locking: the lock is taken only while no instance exists, and the second
        /// check stops two threads from each creating one.
        /// </summary>
        public static SysSosSettingsParser GetInstace()
        {
            if (_instance == null)
            {
                lock (_mutex)
                {
                    if (_instance == null)
                    {
                        _instance = new SysSosSettingsParser();
                    }
                }
            }
            return _instance;
        }

        public static void ReSetFilePath(string dir)
        {
            Base_Sys_Settings_Sos_Path = Path.Combine(dir, BaseFileName);
            Debug_Sys_Settings_Sos_Path = Path.Combine(dir, DebugFileName);
        }

        public static void ReSetFile(string file)
        {
            Base_Sys_Settings_Sos_Path = file;
            // An empty override path fails File.Exists, so only the base file is read.
            Debug_Sys_Settings_Sos_Path = "";
        }

        public override void Reload()
        {
            Log.Info("SOS setting load base: " + Base_Sys_Settings_Sos_Path);
            Log.Info("SOS setting load debug: " + Debug_Sys_Settings_Sos_Path);
            Parse(Base_Sys_Settings_Sos_Path, Debug_Sys_Settings_Sos_Path);
        }

        protected override bool Parse(string baseSettingsPath, string overrideSettingsPath)
        {
            // The base two-file Parse always returns true, so the OS mapping is rebuilt on every
            // parse.
            var ret = base.Parse(baseSettingsPath, overrideSettingsPath);
            if (ret)
            {
                _OSMaps = ParseOSMapping(baseSettingsPath, overrideSettingsPath);
            }
            return ret;
        }

        private List<OSInfo> ParseOSMapping(string baseSettingsPath, string overrideSettingsPath)
        {
            List <OSInfo> OSMaps = new List<OSInfo>();
            // The override file is read first. Because Contains uses OSInfo.Equals, an override
            // entry with the same Code, SubCode and Index keeps its place, and the base copy is
            // dropped.
            var files = new List<string> { overrideSettingsPath, baseSettingsPath };
            foreach (var file in files)
            {
                if (!File.Exists(file))
                {
                    Log.Warn("ParseOSMapping file not existed: " + file);

                }
                else
                {
                    List<OSInfo> OSInfos = ParseOSMapping(file);
                    // A null result, from a rejected or unparsable file, adds nothing.
                    if (OSInfos != null)
                    {
                        foreach (var o in OSInfos)
                        {
                            if (!OSMaps.Contains(o))
                            {
                                OSMaps.Add(o);
                            }
 
                        }
                    }                   
                }
            }
            return OSMaps;
        }

        private List<OSInfo> ParseOSMapping(string file)
        {
            Log.Debug("ParseOSMapping file: " + file);
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                Log.Warn("ParseOSMapping file not existed: " + file);
                return null;
            }
            if (Utils.IsReleaseBuild() && !UpdateChecker.verifyManifest(file))
            {
                Log.Error("Failed to pass OS mapping file signature checking: " + file);
                return null;
            }

            IEnumerable<OSInfo> settings = null;
            try
            {
                XDocument doc = XDocument.Load(file);
                XElement rootElement = doc.Root;
                XNamespace defaultNs = rootElement.GetDefaultNamespace();
                // A missing index attribute becomes 0, and missing code or subcode attributes
                // become null. A non-integer index throws inside ToList, is caught, and makes the
                // method return null.
                settings = doc.Root.Element(defaultNs + "Object")
                    .Element(defaultNs + "osmap")
                    .Elements(defaultNs + "os").Select(e => new OSInfo
                    {
                        Index = (int)(e.Attribute("index") ?? new XAttribute("index", 0)),
                        Code = (string)e.Attribute("code"),
                        SubCode = (string)e.Attribute("subcode"),
                        Locales = (e.Elements(defaultNs + "lang").Select(r => r.Value).ToList()),
                        Wim = (e.Elements(defaultNs + "url").Select(r => new WimInfo
                        {
                            Signature = (string)r.Attribute("signature"),
                            Url = r.Value
                        }).ToList())
                    }).ToList();
            }
            catch (Exception e)
            {
                settings = null;
                Log.Error("ParseOSMapping exception: " + e);
            }

            if (settings != null)
            {
                // settings is already a list, so this returns a copy of it.
                return settings.ToList();
            }
            return null;
        }
    };
}
