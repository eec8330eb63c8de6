/*
 * Keeps the child service records in memory and mirrors them to one XML file. The lazily created
 * single instance picks a storage folder in its constructor and loads the file into ChildServices.
 * Insert, Delete, Update and InsertOrUpdate then rewrite the whole file from that list. Lookups
 * match on ServiceName and take the first hit, so a duplicate name is shadowed by the earlier
 * entry. GetServices hands out the live list itself.
 */
using System;
using System.IO;
using System.Timers;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using System.Collections.Generic;
using ModernAppService.Loopback;
using System.Runtime;
using System.Management;
using LogManagerNameSpace;

namespace ModernAppService.Data
{
    public class DataManager
    {
        static DataManager _instance;
        /// <summary>
        /// Built on first access. Later reads get the same object, whose constructor has already
        /// loaded the file.
        /// </summary>
        public static DataManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DataManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Replaced with a different name in service mode, so the service and non-service runs keep
        /// separate lists.
        /// </summary>
        string DbFileName = "ChildServices_Agent.xml";
        private string _localPath = String.Empty;
        string _filePath = String.Empty;
       
        public List<ChildServiceInfo> ChildServices { get; set; }

        /// <summary>
        /// As a service, the folder is LoopBackService under the application base directory.
        /// Otherwise three local application data locations are tried in turn, each only if the
        /// previous one is missing. LoopBackService is then appended to whichever path was reached
        /// last, even if that path is missing too.
        /// </summary>
        public DataManager()
        {
            try
            {                
                if (ModernAppService.Loopback.MainService.IsService())
                {              
                    _localPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\LoopBackService";
                    DbFileName = "ChildServices_Service.xml";
                }
                else
                {                    
                    _localPath = ModernAppService.Data.UserFolder.GetUserFolderPath(ModernAppService.Data.UserKnownFolder.LocalApplicationData, false);

                    Log.WriteLine("DataManager - Registry path = " + _localPath);
                    if (!System.IO.Directory.Exists(_localPath))
                    {
                        _localPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                        Log.WriteLine("DataManager - SpecialFolder path = " + _localPath);
                        if (!System.IO.Directory.Exists(_localPath))
                        {
                            // GetUserName may return null, which leaves an empty user segment in
                            // the path; the existence check below then fails.
                            string username = PackageWatcher.Instance.GetUserName();
                            _localPath = @"C:\Users\" + username + @"\AppData\Local";
                            Log.WriteLine("DataManager - username path = " + _localPath);
                            if (!System.IO.Directory.Exists(_localPath))
                            {
                                Log.WriteLine("DataManager - Can't find Local AppData Folder");
                            }
                        }
                    }

                    _localPath = _localPath + "\\LoopBackService";
                    Log.WriteLine("DataManager - final path = " + _localPath);                    
                }

                // A missing folder is created only if its path contains AppData or the process
                // runs as a service. Otherwise it stays missing, and Load finds no file and
                // returns an empty list.
                if (!System.IO.Directory.Exists(_localPath))
                {
                    // To Prevent Creating miscellaneous folder at the Root depth Directory on Win10 Basic
                    // AppData must be exited
                    if (_localPath.Contains("AppData") || MainService.IsService())
                    {
                        System.IO.Directory.CreateDirectory(_localPath);
                    }
                    else
                    {
                        Log.WriteLine("DataManager - not create _localPath = " + _localPath);
                    }                    
                }                
                _filePath = _localPath + @"\" + DbFileName;
                ChildServices = Load();              

            }
            catch(Exception ex)
            {                                
                Log.WriteLine("Datamanager - ex = " + ex.Message);
                // Any failure while choosing the folder or loading still leaves a list, so the
                // lookups have something to search.
                ChildServices = new List<ChildServiceInfo>();
            }
        }

        /// <summary>
        /// Returns an empty list when the file is absent. A file that fails to deserialize is
        /// deleted after its reader is closed, and an empty list is returned, so one unreadable
        /// file resets the records to none.
        /// </summary>
        public List<ChildServiceInfo> Load()
        {
            List<ChildServiceInfo> childServices = new List<ChildServiceInfo>();
            if (File.Exists(_filePath))
            {
                StreamReader reader = new StreamReader(_filePath);
                try
                {
                    // These root settings must match the ones in Save, or files written by Save
                    // could not be read back.
                    XmlRootAttribute root = new XmlRootAttribute();
                    root.ElementName = "ArrayOfChildServiceInfo";
                    root.IsNullable = true;
                    XmlSerializer ser =
                        new XmlSerializer(typeof(List<ChildServiceInfo>), root);

                    childServices = ser.Deserialize(reader) as List<ChildServiceInfo>;
                    reader.Close();
                }
                catch(Exception ex)
                {
                    Log.WriteLine("DataManager - Load - Exception = " + ex.Message);
                    if(reader != null)
                    {
                        reader.Close();
                    }
                    File.Delete(_filePath);
                }
            }

            return childServices;
        }

        /// <summary>
        /// Opening the writer truncates the file before serializing. The writer is closed in
        /// finally even if Serialize throws; a partly written file then fails to parse in the next
        /// Load and is deleted there.
        /// </summary>
        public void Save(List<ChildServiceInfo> services)
        {
            XmlRootAttribute root = new XmlRootAttribute();
            root.ElementName = "ArrayOfChildServiceInfo";
            root.IsNullable = true;
            XmlSerializer ser =
                new XmlSerializer(typeof(List<ChildServiceInfo>), root);
            StreamWriter writer = new StreamWriter(_filePath);
            try
            {
                ser.Serialize(writer, services);
                writer.Flush();
            }
            finally
            {
                writer.Close();
            }
        }

        /// <summary>
        /// With a ServiceName match, the list is saved as it stands and the argument is not stored.
        /// Only changes already made to the listed object persist. With no match, the argument is
        /// appended and saved.
        /// </summary>
        public void InsertOrUpdate(ChildServiceInfo childService)
        {
            ChildServiceInfo trg = ChildServices.FirstOrDefault(x => x.ServiceName == childService.ServiceName);
            if (trg != null)
            {
                this.Save(ChildServices);
            }
            else
            {
                this.Insert(childService);
            }
        }
        public void Insert(ChildServiceInfo childService)
        {
            ChildServices.Add(childService);
            this.Save(ChildServices);
        }

        /// <summary>
        /// ChildServiceInfo does not override Equals, so Remove matches by reference. A different
        /// object with the same name leaves the list unchanged, yet the file is still rewritten.
        /// </summary>
        public void Delete(ChildServiceInfo childService)
        {
            ChildServices.Remove(childService);
            this.Save(ChildServices);
        }

        /// <summary>
        /// Saves only when a record with the same ServiceName exists. Like InsertOrUpdate, it does
        /// not copy the argument into the list.
        /// </summary>
        public void Update(ChildServiceInfo childService)
        {
            ChildServiceInfo trg = ChildServices.FirstOrDefault(x => x.ServiceName == childService.ServiceName);
            if (trg != null)
            {                
                this.Save(ChildServices);
            }
        }

        public List<ChildServiceInfo> GetServices()
        {
            return ChildServices;
        }

        public ChildServiceInfo GetService(string serviceName)
        {
            return ChildServices.FirstOrDefault(x => x.ServiceName == serviceName);
        }
        /// <summary>
        /// Returns a new list, but the records in it are the same objects as in ChildServices.
        /// </summary>
        public List<ChildServiceInfo> GetAutoRunServices()
        {
            return ChildServices.Where(x => x.RunType == ServiceRunType.AutoRun).ToList();
        }
    }
}
