/*
 * Hosts a WCF service over unsecured net.tcp on localhost. It listens on port 9081 inside the
 * service process and on 9080 otherwise, and adds a metadata endpoint only when not running on
 * Mono. After the host opens, the service process also starts the package watcher. In both modes
 * the auto-run child services whose package family is installed are then started, and stored
 * entries whose package is absent are deleted. IsService, a process-name check, also decides
 * whether EnableLoopback acts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using LogManagerNameSpace;
using ModernAppService.Data;

namespace ModernAppService.Loopback
{
    public class MainService
    {
        /// <summary>
        /// Client port. StartService switches to 9081 in the service process, so the two hosts
        /// never bind the same port.
        /// </summary>
        private string MainServiceAddress = "net.tcp://127.0.0.1:9080/ServiceHosting";
        /// <summary>
        /// Static, so it is shared by every MainService instance; StartService closes any earlier
        /// host before opening a new one.
        /// </summary>
        private static ServiceHost _serviceHost = null;
        public bool IsStarted = false;
        /// <summary>
        /// True when the current process name contains a fixed service name. This gates the package
        /// watcher, the choice of port and package scope, and loopback changes.
        /// </summary>
        public static bool IsService()
        {
            return Process.GetCurrentProcess().ProcessName.Contains("QuavilorSystemService");
        }
        public void StartService()
        {
            Log.WriteLine("MainService - StartService - In");
            try
            {
                // Closes the earlier host first so the new one does not try to bind an address
                // that is still open.
                if (_serviceHost != null)
                    _serviceHost.Close();

                if (IsService())
                {
                    MainServiceAddress = "net.tcp://127.0.0.1:9081/ServiceHosting";
                }
                 Uri tcpBaseAddress = new Uri(MainServiceAddress);
                _serviceHost = new ServiceHost(typeof(ServiceHosting), tcpBaseAddress);
                if (Type.GetType("Mono.Runtime") == null)
                {
                    AddMetadataExchange();
                }

                // No transport or message security. Quotas and buffers are raised to int.MaxValue
                // so large payloads are not rejected, and all four timeouts are 30 minutes.
                NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                binding.MaxBufferSize = int.MaxValue;
                binding.MaxReceivedMessageSize = int.MaxValue;
                binding.CloseTimeout = new TimeSpan(0, 30, 0);
                binding.OpenTimeout = new TimeSpan(0, 30, 0);
                binding.ReceiveTimeout = new TimeSpan(0, 30, 0);
                binding.SendTimeout = new TimeSpan(0, 30, 0);
                // An empty relative address places the contract endpoint at the base address
                // itself.
                _serviceHost.AddServiceEndpoint(typeof(IServiceHosting), binding, string.Empty);
                _serviceHost.Faulted += _serviceHost_Faulted;
                _serviceHost.Closed += _serviceHost_Closed;
                // Opened only after endpoints and event handlers are attached, because a WCF
                // host's description cannot be changed once it is open.
                _serviceHost.Open();

                if (IsService())
                {
                    // This service package watcher is running on service only.
                    // Client package watcher must not start !!!
                    PackageWatcher.Instance.Start(false);
                }

                // Runs after the host is open. StartChildServices catches its own exceptions, so
                // IsStarted still becomes true if it fails.
                StartChildServices();

                IsStarted = true;
            }
            catch (Exception ex)
            {
                Log.WriteLine(ex.Message);
                // Any exception while building or opening the host lands here, and the host may be
                // left unopened.
                IsStarted = false;

            }
            Log.WriteLine("MainService - StartService - Out");
        }

        // Mono's WCF has no MetadataExporter.PolicyVersion (MissingMethodException as soon as the method
        // holding it is compiled) and can't open a mex endpoint on the service's own port, so these lines
        // stay apart from StartService and run on .NET Framework only.
        private void AddMetadataExchange()
        {
            ServiceMetadataBehavior smb = _serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>() ?? new ServiceMetadataBehavior();
            smb.MetadataExporter.PolicyVersion = PolicyVersion.Policy15;
            _serviceHost.Description.Behaviors.Add(smb);

            _serviceHost.AddServiceEndpoint(
            ServiceMetadataBehavior.MexContractName,
            MetadataExchangeBindings.CreateMexTcpBinding(),
            "mex");
        }

        private void _serviceHost_Closed(object sender, EventArgs e)
        {
            Log.WriteLine("MainService _serviceHost_Closed");
        }

        private void _serviceHost_Faulted(object sender, EventArgs e)
        {
            Log.WriteLine("MainService _serviceHost_Faulted");
        }

        /// <summary>
        /// Stops the watcher before closing the host. An exception from Close is logged and not
        /// rethrown.
        /// </summary>
        public void StopService()
        {
            if (IsService())
            {
                // This service package watcher is running on service only.
                // Client package watcher must not start !!!
                PackageWatcher.Instance.Stop();
            }
            if (_serviceHost != null)
            {
                try
                {
                    _serviceHost.Close();
                }
                catch (Exception ex)
                {
                    Log.WriteLine("MainService - StopService - ex = " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The service process searches packages for all users, while a client searches only the
        /// current user's packages. Family names are compared case-insensitively. Entries whose
        /// package is missing are deleted from DataManager, so they are not tried again on the next
        /// start. A null list does nothing, and exceptions are logged with their stack trace.
        /// </summary>
        private void StartChildServices()
        {
            Log.WriteLine("MainService - StartChildServices - In");
            try
            {
                var autoRunList = DataManager.Instance.GetAutoRunServices();
                ServiceHosting serviceHosting = new ServiceHosting();
                if (autoRunList != null)
                {
                    Log.WriteLine("MainService - StartChildServices - AutoRun Sevice Count : "+ autoRunList.Count);
                    PackageManager packageManager = new PackageManager();

                    IEnumerable<Package> userPackages = null;
                    // FindPackages and FindPackagesForUser give the service and client different
                    // package scopes.
                    if (IsService())
                        userPackages = packageManager.FindPackages();
                    else
                        userPackages = packageManager.FindPackagesForUser(WindowsIdentity.GetCurrent().User.Value);
                    foreach (var info in autoRunList)
                    {
                        bool packageisinstalled = false;

                        foreach (var userPackage in userPackages)
                        {
                            if (userPackage.Id.FamilyName.ToLower() == info.PackageFamilyName.ToLower())
                            {
                                packageisinstalled = true;
                                Log.WriteLine("MainService - StartChildServices - Found in install packages - "+ info.PackageFamilyName);
                                break;
                            }
                        }

                        if (packageisinstalled)
                        {
                            Log.WriteLine("MainService - StartChildServices Matched Service : " + info.ServiceName);
                            // One ServiceHosting instance starts every matched child service,
                            // using the stored entry's fields.
                            serviceHosting.StartService(info.ServiceName, info.InterfaceName, info.ClassName, info.PackageFamilyName, info.Version, info.RunType);
                            Log.WriteLine("MainService - StartChildServices Matched Service End");
                        }
                        else
                        {
                            Log.WriteLine("MainService - StartChildServices Remove : " + info.ServiceName);
                            DataManager.Instance.Delete(info);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("MainService - StartChildServices - ex = "+ex.StackTrace);
            }
            Log.WriteLine("MainService - StartChildServices - Out");
        }
    }
}
