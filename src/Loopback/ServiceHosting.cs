/*
 * Receives child service packages as bytes, stores each under
 * LoopBackService\<serviceName>\<version>\<serviceName>.sec, and hosts them as WCF services on
 * local TCP endpoints. The send methods write the file, stopping a running copy first.
 * StartService loads the decrypted file as an assembly, finds the class and interface by simple
 * name, opens a ServiceHost at the address prefix plus the name, and calls an optional
 * StartService method on an instance; StopService undoes this. Run state lives in the
 * ChildServiceInfo records kept by DataManager, which both start and stop read and update.
 */
using System;
using System.IO;
using System.Timers;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using System.Reflection;
using System.ServiceModel.Description;
using ModernAppService.Data;
using LogManagerNameSpace;
using System.Management;

namespace ModernAppService.Loopback
{
    public class ServiceHosting : IServiceHosting
    {
        /// <summary>
        /// StartService switches this to port 9081 in service mode, and the change stays for later
        /// calls on the same object.
        /// </summary>
        private string AddressPrefix = "net.tcp://127.0.0.1:9080/";
        /// <summary>
        /// Extension of the stored package file that the existence checks and StartService look
        /// for.
        /// </summary>
        private const string CustomExtension = ".sec";
        private const string DllExtension = ".dll";

        /// <summary>
        /// Save childService dll to local disk.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public ServiceResult SendServiceFile(string serviceName, int version, byte[] fileByte)
        {
            try
            {
                // A null fileByte throws here and comes back as a Failed result.
                Log.WriteLine("SendServiceFile - serviceName = " + serviceName + ", version = " + version + ", fileByte = " + fileByte.Length);
                // An existing file for this name and version counts as success and is not
                // overwritten, so resending changed bytes under the same version has no effect.
                if (IsServiceExist(GetCustomFilePath(serviceName, version)))
                {
                    Log.WriteLine("SendServiceFile return  = The service file is exist.");
                    return new ServiceResult(ServiceResultType.Success, "The service file is exist.");
                }

                // A running copy is stopped before the write, whatever its version.
                if(IsServiceStarted(serviceName))
                {
                    StopService(serviceName);
                }
                
                // With saveDll false, only the .sec file is written.
                SaveFile(serviceName, version, fileByte, false);
                Log.WriteLine("SendServiceFile return  = Success");
                return new ServiceResult(ServiceResultType.Success, "Success");
            }
            catch (Exception ex)
            {
                Log.WriteLine("SendServiceFile Exception = " + ex.Message);
                Log.WriteLine("SendServiceFile return  = " + ex.Message);
                return new ServiceResult(ServiceResultType.Failed, ex.Message);
            }                        
        }

        /// <summary>
        ///  Save childService dll to local disk, with dll save option.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public ServiceResult SendServiceFileEx(string serviceName, int version, byte[] fileByte, bool saveDll)
        {
            // Same flow as SendServiceFile, except that saveDll is passed through. When it is
            // true, SaveFile also runs RSADecrypt.Decrypt on the stored file.
            try
            {               
                // The existence check comes before the stop, so resending a stored version leaves
                // any running copy alone.
                if (IsServiceExist(GetCustomFilePath(serviceName, version)))
                {
                    Log.WriteLine("SendServiceFileEx return  = The service file is exist.");
                    return new ServiceResult(ServiceResultType.Success, "The service file is exist.");
                }

                if (IsServiceStarted(serviceName))
                {
                    StopService(serviceName);
                }

                SaveFile(serviceName, version, fileByte, saveDll);
                Log.WriteLine("SendServiceFileEx return  = Success");
                return new ServiceResult(ServiceResultType.Success, "Success");
            }
            catch (Exception ex)
            {
                Log.WriteLine("SendServiceFileEx Exception = " + ex.Message);
                Log.WriteLine("SendServiceFileEx return  = " + ex.Message);
                return new ServiceResult(ServiceResultType.Failed, ex.Message);
            }
        }

        /// <summary>
        /// Start childService uisng wcf and check status from xml file.
        /// </summary>
        /// <returns></returns>
        public ServiceResult StartService(string serviceName, string interfaceName, string className, string packageFamilyName, int version, ServiceRunType runType)
        {
            Log.WriteLine("StartService - serviceName = " + serviceName+", version = "+version);

            try
            {
                // Null for a service that has no record yet. Fetched before the checks because
                // both the version test and the cached assembly come from it.
                ChildServiceInfo service = DataManager.Instance.GetService(serviceName);
                System.Reflection.Assembly assembly = null;

                if (MainService.IsService())
                {
                    // To Support LoopbackService AppContainer Agent
                    AddressPrefix = "net.tcp://127.0.0.1:9081/";
                }

                // The same version already running is reported as success without reopening. Any
                // other version is stopped first, since the new host opens at the same address.
                if (IsServiceStarted(serviceName) && service != null)
                {                    
                    if (service.Version == version)
                    {
                        Log.WriteLine("StartService return = Service is already started. : " + serviceName);
                        return new ServiceResult(ServiceResultType.Success, "Service is already started.");
                    }
                    else
                    {
                        // different version service start 
                        Log.WriteLine("StartService ***************************** different version running : " + serviceName);
                        StopService(serviceName);
                    }                    
                }

                string dllPath = GetCustomFilePath(serviceName, version);
                // Only the .sec file of the requested version is checked; nothing is decrypted or
                // loaded if it is missing.
                if(!IsServiceExist(dllPath))
                {
                    Log.WriteLine("StartService return = Service is not exist. : " + serviceName);
                    return new ServiceResult(ServiceResultType.Failed, "Service is not exist.");
                }

                // A cached assembly is reused only when the record's version equals the requested
                // one; otherwise the decrypted bytes are loaded anew. Each byte load adds a
                // separate assembly to the process.
                if (service == null)
                {
                    assembly = System.Reflection.Assembly.Load(RSADecrypt.Instance.GetDecryptData(dllPath));
                }
                else if (service.ChildServiceAssembly == null || service.Version != version)
                {
                    assembly = System.Reflection.Assembly.Load(RSADecrypt.Instance.GetDecryptData(dllPath));
                }
                else
                {
                    assembly = service.ChildServiceAssembly;
                }

                // Matching is by simple type name and takes the first hit, so equal names in
                // different namespaces are ambiguous. GetTypes throws if a type cannot load, and
                // the outer catch returns that as Failed.
                Type[] types = assembly.GetTypes();
                Type type = types.FirstOrDefault(x => x.Name.Equals(className));
                Type intface = types.FirstOrDefault(x => x.Name.Equals(interfaceName));

                if (type != null && intface != null)
                {                    
                    Uri baseAddress = new Uri(AddressPrefix + serviceName);
                    ServiceHost selfHost = new ServiceHost(type, baseAddress);
                    ServiceMetadataBehavior smb = selfHost.Description.Behaviors.Find<ServiceMetadataBehavior>();

                    if (smb == null)
                    {
                        smb = new ServiceMetadataBehavior();                        
                    }                    

                    // No transport security, every size quota raised to int.MaxValue, and all four
                    // timeouts set to 30 minutes, so large messages and long calls are accepted.
                    NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None);
                    // Set the maximum string content length quota.
                    tcpBinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                    // Set the maximum array length quota.
                    tcpBinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                    tcpBinding.MaxBufferSize = int.MaxValue;

                    // Set the maximum size of a message that is received.
                    tcpBinding.MaxReceivedMessageSize = int.MaxValue;

                    tcpBinding.CloseTimeout = new TimeSpan(0, 30, 0);
                    tcpBinding.OpenTimeout = new TimeSpan(0, 30, 0);
                    tcpBinding.ReceiveTimeout = new TimeSpan(0, 30, 0);
                    tcpBinding.SendTimeout = new TimeSpan(0, 30, 0);                    

                    // The endpoint sits at the base address itself, with the found interface as
                    // its contract. If Open throws, the outer catch returns Failed and the record
                    // is left untouched.
                    selfHost.AddServiceEndpoint(intface, tcpBinding, baseAddress);
                    selfHost.Faulted += ServiceHost_Faulted;
                    selfHost.Closed += ServiceHost_Closed;
                    selfHost.Open();

                    // A new record is built only after the host has opened. The record is filled
                    // in before the child's own StartService runs, so the catch below can mark it
                    // stopped.
                    if (service == null)
                    {
                        service = new ChildServiceInfo(selfHost, serviceName, interfaceName, className, packageFamilyName);
                    }                    
                    service.RunType = runType;
                    service.Status = ServiceStatus.Run;
                    service.Host = selfHost;
                    service.Version = version;
                    service.ChildServiceAssembly = assembly;

                    // ServiceHost creates its own instances for calls. This separate instance,
                    // built with the default constructor and kept in the record, is the one whose
                    // StartService runs here and whose StopService runs later.
                    MethodInfo methodInfo = type.GetMethod("StartService");
                    if(methodInfo != null)
                    {
                        try
                        {
                            if(service.ChildServiceInstance == null)
                                service.ChildServiceInstance = Activator.CreateInstance(type);

                            if (service.ChildServiceInstance != null)
                            {
                                Log.WriteLine("StartService - Invoke StartService Try - " + serviceName);
                                methodInfo.Invoke(service.ChildServiceInstance, null);
                                Log.WriteLine("StartService - Invoke StartService Done - " + serviceName);
                            }                        
                            else
                            {
                                Log.WriteLine("StartService - instance is NULL");
                            }
                        }
                        catch (Exception)
                        {
                            // The child did not start: its host is closed, so that a later start can open it again.
                            selfHost.Abort();
                            // The rethrow reaches the outer catch and becomes a Failed result.
                            // InsertOrUpdate is skipped, so a record created in this call is never
                            // listed.
                            service.Status = ServiceStatus.Stop;
                            throw;
                        }
                    }
                    else
                    {
                        Log.WriteLine("StartService - methodInfo is NULL");
                    }
                    

                    // Appends a new record, or saves the list as it stands if the record was
                    // already listed; the in-memory fields are not written.
                    DataManager.Instance.InsertOrUpdate(service);
                    Log.WriteLine("StartService - Complete start child service");
                }
                else
                {
                    Log.WriteLine("StartService return =  The class name or interface name is not exist.");
                    return new ServiceResult(ServiceResultType.Failed, "The class name or interface name is not exist.");
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("StartService - ex = " + ex.Message);
                Log.WriteLine("StartService - return = " + ex.Message);
                return new ServiceResult(ServiceResultType.Failed, ex.Message);
            }

            Log.WriteLine("StartService - Done - return = Success");
            return new ServiceResult(ServiceResultType.Success, "Success");
        }

        private void ServiceHost_Closed(object sender, EventArgs e)
        {
            try
            {
                var host = sender as ServiceHost;
                // Logs the first base address when one is present. Exceptions are caught, so the
                // handler never throws back into the host.
                if (host == null || host.BaseAddresses == null || host.BaseAddresses.Count < 1)
                {
                    Log.WriteLine("ChildService - ServiceHost_Closed");
                }
                else
                {
                    Log.WriteLine("ChildService - ServiceHost_Closed - " + host.BaseAddresses[0]);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("ChildService - ServiceHost_Closed Exception = " + ex.Message);
            }
        }
        /// <summary>
        /// Only logs; the record's Status is not changed when a host faults.
        /// </summary>
        private void ServiceHost_Faulted(object sender, EventArgs e)
        {
            try
            {
                var host = sender as ServiceHost;
                if (host == null || host.BaseAddresses == null || host.BaseAddresses.Count < 1)
                {
                    Log.WriteLine("ChildService - ServiceHost_Faulted");
                }
                else
                {
                    Log.WriteLine("ChildService - ServiceHost_Faulted - " + host.BaseAddresses[0]);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("ChildService - ServiceHost_Faulted Exception = " + ex.Message);
            }
        }

        /// <summary>
        /// Stop childService and remove from childService list.
        /// </summary>
        /// <returns></returns>
        public ServiceResult StopService(string serviceName)
        {
            // Failed is returned only when no record exists. A listed but already stopped service
            // still gets its child StopService call and returns Success.
            ChildServiceInfo service = DataManager.Instance.GetService(serviceName);

            if (service != null)
            {
                try
                {
                    Log.WriteLine("StopService - serviceName = " + serviceName + ", current DB version = " + service.Version);
                    // ChildServiceAssembly is null for records read from the file, since it is not
                    // serialized. The resulting exception is caught and logged, and the host
                    // shutdown below still runs.
                    Type type = service.ChildServiceAssembly.GetTypes().FirstOrDefault(x => x.Name.Equals(service.ClassName));

                    if (type != null)
                    {
                        MethodInfo methodInfo = type.GetMethod("StopService");
                        if(methodInfo != null)
                        {
                            // If no instance exists yet, one is created here just to call
                            // StopService.
                            if(service.ChildServiceInstance == null)
                                service.ChildServiceInstance = Activator.CreateInstance(type);

                            if (service.ChildServiceInstance != null)
                            {
                                Log.WriteLine("StopService - Invoke StopService Try - " + serviceName);
                                methodInfo.Invoke(service.ChildServiceInstance, null);
                                Log.WriteLine("StopService - Invoke StopService Done - " + serviceName);
                            }
                            else
                            {
                                Log.WriteLine("StopService - " + service.ClassName + " instance is NULL");
                            }
                        }
                        else
                        {
                            Log.WriteLine("StopService - StopService methodInfo is NULL");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine("StopService - ex = " + ex.Message);
                }

                // Close is tried first, and Abort is used if it throws. Dropping the instance
                // makes the next start create a fresh one.
                if (service.Host != null && service.Status == ServiceStatus.Run)
                {
                    try
                    {
                        service.Host.Close();
                    }
                    catch (Exception)
                    {
                        service.Host.Abort();
                    }
                    service.Status = ServiceStatus.Stop;
                    service.ChildServiceInstance = null;
                    Log.WriteLine("StopService - " + serviceName + " Hosting stop");
                }

                // Saves the list; Status is not serialized, so the file keeps only the other
                // fields.
                DataManager.Instance.Update(service);

            }
            else
            {
                Log.WriteLine("StopService - return = The service is not running.");
                return new ServiceResult(ServiceResultType.Failed, "The service is not running.");
            }

            Log.WriteLine("StopService - Done - return = Success");
            return new ServiceResult(ServiceResultType.Success, "Success");
        }

        /// <summary>
        /// Example: serviceName Foo, version 3, not a service: &lt;local app
        /// data&gt;\LoopBackService\Foo\3\Foo.sec.
        /// </summary>
        private string GetCustomFilePath(string serviceName, int version)
        {
            return (GetDllFolderPath(serviceName, version) + @"\" + serviceName + CustomExtension);
        }

        private string GetDllFilePath(string serviceName, int version)
        {
            return (GetDllFolderPath(serviceName, version) + @"\" + serviceName + DllExtension);
        }

        /// <summary>
        /// Rejects empty names, "." and "..", and any character invalid in a file name, path
        /// separators included, so the name is always a single path segment.
        /// </summary>
        private static void CheckServiceName(string serviceName)
        {
            if (String.IsNullOrEmpty(serviceName) || serviceName == "." || serviceName == ".." ||
                serviceName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("Invalid service name.", "serviceName");
            }
        }

        /// <summary>
        /// The name check runs first, so every path helper throws ArgumentException for a bad name.
        /// The per-user folder is searched the same way as in DataManager, but in service mode the
        /// application base directory is used instead.
        /// </summary>
        private string GetDllFolderPath(string serviceName, int version)  // Helpdesk : 1711501 - migration to windows10 1703
        {
            CheckServiceName(serviceName);
            string username = PackageWatcher.Instance.GetUserName();  // Helpdesk : 1812955 - Management Automation failed by ApplicationContainer_Agent installation            
            string _localPath = ModernAppService.Data.UserFolder.GetUserFolderPath(ModernAppService.Data.UserKnownFolder.LocalApplicationData, false);

            Log.WriteLine("ServiceHosting - GetDllFolderPath - Registry path = " + _localPath);
            if (!System.IO.Directory.Exists(_localPath))
            {
                _localPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
                Log.WriteLine("ServiceHosting - GetDllFolderPath - SpecialFolder path = " + _localPath);
                if (!System.IO.Directory.Exists(_localPath))
                {
                    _localPath = @"C:\Users\" + username + @"\AppData\Local";
                    Log.WriteLine("ServiceHosting - GetDllFolderPath - _localPath = " + _localPath);
                    if (!System.IO.Directory.Exists(_localPath))
                    {
                        Log.WriteLine("ServiceHosting - GetDllFolderPath - Can't find Local AppData Folder");
                    }
                }
            }

            _localPath = _localPath + "\\LoopBackService";
            Log.WriteLine("ServiceHosting - GetDllFolderPath - _localPath 2 = " + _localPath);                
            string agentAppFolder = _localPath + @"\" + serviceName + @"\" + version;

            // Service Running        
            if (ModernAppService.Loopback.MainService.IsService())
            {
                // In service mode, the files sit in the same LoopBackService folder as
                // DataManager's service-mode XML file.
                agentAppFolder = AppDomain.CurrentDomain.BaseDirectory + "\\LoopBackService" + @"\" + serviceName + @"\" + version;
            }

            return agentAppFolder;                
        }

        /// <summary>
        /// Creates the version folder if needed and overwrites any existing .sec file. Failures are
        /// logged and rethrown, so the send methods return Failed.
        /// </summary>
        public void SaveFile(string serviceName, int version, byte[] fileByte, bool saveDll)
        {
            try
            {
                Log.WriteLine("SaveFile - serviceName = " + serviceName + ", version = " + version + ", fileByte = " + fileByte.Length);
                string folderPath = GetDllFolderPath(serviceName, version);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                string customFilePath = GetCustomFilePath(serviceName, version);
                File.WriteAllBytes(customFilePath, fileByte);

                if (saveDll)
                {
                    RSADecrypt.Instance.Decrypt(customFilePath);
                }

                Log.WriteLine("SaveFile - Done - serviceName = " + serviceName + ", version = " + version + ", fileByte = " + fileByte.Length);
            }
            catch (Exception ex)
            {
                Log.WriteLine("SaveFile Exception = " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Only checks that the file exists; its content is not examined.
        /// </summary>
        public bool IsServiceExist(string filePath)
        {
            bool isServiceExist = false;
            if (File.Exists(filePath))
            {
                isServiceExist = true;
            }

            Log.WriteLine("IsServiceExist FilePath : " + filePath + " | isServiceExist = " + isServiceExist.ToString());
            return isServiceExist;
        }

        /// <summary>
        /// False when there is no record. Otherwise it compares the recorded version, whether or
        /// not the service is running.
        /// </summary>
        public bool IsSameVersion(string serviceName, int version)
        {
            bool isSameVersion = false;
            ChildServiceInfo service = DataManager.Instance.GetService(serviceName);
            if (service != null)
            {
                if(service.Version == version)
                {
                    isSameVersion = true;
                }
            }

            return isSameVersion;
        }

        /// <summary>
        /// Status is not serialized, so for records read from the file it holds the enum's default
        /// until StartService or StopService sets it in this process.
        /// </summary>
        public bool IsServiceStarted(string serviceName)
        {
            bool isServiceStarted = false;
            ChildServiceInfo service = DataManager.Instance.GetService(serviceName);
            if (service != null)
            {
                if (service.Status == ServiceStatus.Run)
                {
                    isServiceStarted = true;
                }
                Log.WriteLine("IsServiceStarted - serviceName = " + serviceName + ", current DB version = " + service.Version + ", isServiceStarted = " + isServiceStarted.ToString());
            }
            return isServiceStarted;
        }
    }
}
