/*
 * Hands out a random session ID for each application name and keeps the name-to-ID map in an XML
 * file of Application elements, each with Name and SessionId attributes, under an Applications
 * root. Initialize has to run first: it settles the file path and then either loads the existing
 * file into the map or writes a new one. GetApplicationSessionId creates an ID the first time a
 * name is asked for, or when forced, marks the map dirty and rewrites the whole file. The file can
 * also be copied elsewhere or deleted; deleting leaves the in-memory map intact, so the next save
 * recreates the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Utilities
{
    public class AppSessionManager : SingletonBase<AppSessionManager>
    {
        private const string SESSION_FILE_NAME = "app_session_info.xml";

        //xml tags
        private const string XML_ROOT_NAME = "Applications";
        private const string APP_NODE_NAME = "Application";
        private const string APP_NAME_ATTR = "Name";
        private const string APP_SESSION_ID_ATTR = "SessionId";

        /// <summary>
        /// Static, so every instance shares it; only saveSessionData takes it, which serialises
        /// folder creation and file writes.
        /// </summary>
        private static object _syncLocker = new object();

        //key: application name, value: session ID
        private Dictionary<string, string> _sessions;

        /// <summary>
        /// True only while saveSessionData runs; GetApplicationSessionId skips its own save while
        /// it is set.
        /// </summary>
        private bool _isSavingSessionData = false;
        private bool _initialized = false;
        /// <summary>
        /// Set whenever an ID is added or replaced, and cleared only after a save completes. A
        /// failed save leaves it set, so the next GetApplicationSessionId call tries the write
        /// again.
        /// </summary>
        private bool _isFileDirty = false;

        public AppSessionManager()
        {
            _sessions = new Dictionary<string, string>();
        }

        public string CurrentSessionFolder { get; private set; }

        public string CurrentSessionFileFullPath { get; private set; }

        /// <summary>
        /// Initialize AppSessionManager
        /// </summary>
        /// <param name="saveSessionFileFolder">the folder that current user session file saved. If it is invalid, then the file will be saved under the folder that current App is located in</param>
        public void Initialize(string saveSessionFileFolder)
        {
            // Once a run has succeeded, later calls do nothing; a run that threw leaves the flag
            // false, so Initialize can be called again.
            if (!_initialized)
            {
                try
                {
                    string curSessionFileFullPath = GetSessionFileFullPath(saveSessionFileFolder);
                    CurrentSessionFileFullPath = curSessionFileFullPath;
                    CurrentSessionFolder = Path.GetDirectoryName(curSessionFileFullPath);
                    if (File.Exists(curSessionFileFullPath))
                    {
                        // A malformed file, or an Application element missing either attribute,
                        // throws here; the catch below logs it, and the manager stays
                        // uninitialized but keeps any entries read before the failure.
                        loadSessionData(curSessionFileFullPath);
                    }
                    else
                    {
                        // Creates the file at once; with no IDs yet it holds only the empty root
                        // element.
                        saveSessionData(curSessionFileFullPath);
                    }

                    _initialized = true;
                }
                catch (Exception ex)
                {
                    Log.Error("AppSessionManager initialize failed with exception: " + ex.ToString());
                }
            }
        }

        /// <param name="forceCreateNewId">if true, force create new session ID for specified app</param>
        public string GetApplicationSessionId(string applicationName, bool forceCreateNewId = false)
        {
            string sessionId = string.Empty;
            try
            {
                // A null or empty name yields an empty string, but the dirty check below still
                // runs.
                if (!string.IsNullOrEmpty(applicationName))
                {
                    // Example: the first call for "Editor" adds an ID and sets the dirty flag, so
                    // the file is rewritten; a second call finds the name, leaves the flag clear
                    // and skips the write.
                    sessionId = getApplicationSessionIdInternal(applicationName, forceCreateNewId);
                }

                //if current record file is out of date, save it to disk because maybe a new application is begin to use for use
                if (_isFileDirty && !_isSavingSessionData)
                {
                    // Before Initialize the path is null, so this save fails and is logged, and
                    // the ID is returned without being stored on disk.
                    saveSessionData(CurrentSessionFileFullPath);
                }
            }
            catch (Exception ex)
            {
                Log.Error("GetApplicationSessionId failed with exception: " + ex.ToString());
            }

            return sessionId;
        }

        /// <summary>
        /// Export current session file to another location
        /// </summary>
        public bool ExportCurrentSessionFile(string destFileName)
        {
            // Returns false before a successful Initialize or for an empty destination.
            if (string.IsNullOrEmpty(destFileName) || !_initialized ||
                string.IsNullOrEmpty(CurrentSessionFileFullPath) || string.IsNullOrEmpty(CurrentSessionFolder))
            {
                return false;
            }

            //if file doesn't exist, save it before exporting
            if (!File.Exists(CurrentSessionFileFullPath))
            {
                // Called only for its side effect of recreating the session folder when it is
                // missing; the stored path already names the same file.
                GetSessionFileFullPath(CurrentSessionFolder);

                saveSessionData(CurrentSessionFileFullPath);
            }

            // The copy overwrites an existing destination and creates its folder if needed.
            return FileUtils.CopyFileQuietly(CurrentSessionFileFullPath, destFileName);
        }

        /// <summary>
        /// Get a new random ID
        /// </summary>
        private string generateNewSessionId()
        {
            string guidString = Guid.NewGuid().ToString();
            return Utils.GetMD5(System.Text.Encoding.ASCII.GetBytes(guidString));
        }

        private string getApplicationSessionIdInternal(string applicationName, bool forceCreateNewId)
        {
            // A forced request replaces the old ID in the map; the old value lasts only in the
            // file until the next save.
            if (forceCreateNewId || !_sessions.ContainsKey(applicationName))
            {
                _sessions[applicationName] = generateNewSessionId();
                _isFileDirty = true;
            }

            return _sessions[applicationName];
        }

        void saveSessionData(string sessionFileName)
        {
            try
            {
                lock (_syncLocker)
                {
                    // Recreates the folder if it has been removed since Initialize, so the write
                    // does not fail on a missing directory.
                    if (!Directory.Exists(CurrentSessionFolder))
                    {
                        Directory.CreateDirectory(CurrentSessionFolder);
                    }

                    _isSavingSessionData = true;
                    // The document is rebuilt from the whole map on every save and replaces the
                    // file, so after a save the file holds exactly the map entries that have a
                    // non-empty name and ID.
                    XElement rootElement = new XElement(XML_ROOT_NAME);
                    appendSessionData(rootElement);
                    XDocument doc = new XDocument();
                    doc.Add(rootElement);
                    doc.Save(sessionFileName);
                    _isFileDirty = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("AppSessionManager saveSessionData failed with exception: " + ex.ToString());
            }
            finally
            {
                // Cleared in finally so that a failed write does not leave later saves blocked.
                _isSavingSessionData = false;
            }
        }

        public bool DelCurrentSessionXMLFile()
        {
            bool ret = false;
            try
            {
                string sessionFile = CurrentSessionFileFullPath;
                // Returns false when no path is set or no file exists. The in-memory map is
                // untouched either way, so a later save writes the file again.
                if (!string.IsNullOrEmpty(sessionFile) && File.Exists(sessionFile))
                {
                    //delete the current user session file
                    ret = FileUtils.DeleteFileQuietly(sessionFile);
                    Log.Info("Delete current app session xml file ,result" + ret.ToString());
                }
            }
            catch (Exception ex)
            {
                ret = false;
                Log.Error("Exception occurred when delete current app session xml file : " + ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Add the session data to the xml file
        /// </summary>
        /// <param name="rootElement"></param>
        private void appendSessionData(XElement rootElement)
        {
            if (_sessions?.Count > 0)
            {
                foreach (var session in _sessions)
                {
                    //append to xml file            
                    if (!string.IsNullOrEmpty(session.Key) && !string.IsNullOrEmpty(session.Value))
                    {
                        var ele = new XElement(APP_NODE_NAME);
                        ele.SetAttributeValue(APP_NAME_ATTR, session.Key);
                        ele.SetAttributeValue(APP_SESSION_ID_ATTR, session.Value);
                        rootElement.Add(ele);
                    }
                }
            }
        }

        /// <summary>
        /// Load the record that user generated during using this App
        /// </summary>
        /// <param name="sessionFileName"></param>
        private void loadSessionData(string sessionFileName)
        {
            var xRoot = XDocument.Load(sessionFileName).Root;
            IEnumerable<XElement> apps = xRoot.Elements(APP_NODE_NAME);
            if ((apps != null) && (apps.Count() > 0))
            {
                foreach (XElement ele in apps)
                {
                    string appName = ele.Attribute(APP_NAME_ATTR).Value;
                    string sessionId = ele.Attribute(APP_SESSION_ID_ATTR).Value;
                    if (!string.IsNullOrEmpty(appName) && !string.IsNullOrEmpty(sessionId))
                    {
                        // Indexer assignment lets a later element with the same Name overwrite an
                        // earlier one, and values from the file replace any IDs already in memory.
                        _sessions[appName] = sessionId;
                    }
                }
            }
        }

        /// <summary>
        /// Generate user session file name and path
        /// </summary>
        /// <param name="sessionFileFolder"></param>
        private string GetSessionFileFullPath(string sessionFileFolder)
        {
            // A null, empty or malformed folder makes GetValidFullPath return an empty string,
            // which selects the application base directory. For example, null gives BaseDirectory
            // plus app_session_info.xml, and a relative folder is resolved against the current
            // working directory.
            string sessionFolder = FileUtils.GetValidFullPath(sessionFileFolder);

            if (string.IsNullOrEmpty(sessionFolder))
            {
                sessionFolder = AppDomain.CurrentDomain.BaseDirectory;
            }

            if (!Directory.Exists(sessionFolder))
            {
                // A failure to create the folder is not reported here; saveSessionData tries the
                // creation again under its lock.
                FileUtils.CreateDirQuietly(sessionFolder);
            }

            return Path.Combine(sessionFolder, SESSION_FILE_NAME);
        }
    }
}
