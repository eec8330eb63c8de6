/*
 * Watches the current user's local Packages folder for new subdirectories and calls
 * EnableLoopback.EnableLoopbackApps with each new directory's name. Start reaches createWatcher,
 * which runs under a lock. If the folder cannot be resolved or the watcher cannot be set up, a
 * repeating 2-second timer keeps calling createWatcher until a setup succeeds, and a success stops
 * the timer. After each successful setup, EnableLoopbackApps is called once with null. GetUserName
 * asks WMI for the signed-in user and strips the domain part.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Timers;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using LogManagerNameSpace;
using System.Management;

namespace ModernAppService.Loopback
{
    class PackageWatcher
    {
        static PackageWatcher _instance;
        FileSystemWatcher watcher;
        /// <summary>
        /// Set only after the watcher is attached and enabled. An unforced createWatcher returns
        /// early while it is true.
        /// </summary>
        public bool IsStarted = false;
        System.Timers.Timer timer;
        /// <summary>
        /// Serializes the WMI lookups in GetUserName, which is reached from createWatcher and from
        /// the folder searches in DataManager and ServiceHosting.
        /// </summary>
        object userNameLock = new object();

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)]Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        public static class KnownFolder
        {
            /// <summary>
            /// Local (Non-roaming) Application Data, for instance, 
            /// "%USERPROFILE%\Local Settings\Application Data"
            /// </summary>
            public static readonly Guid LocalAppData = new Guid(
                "F1B32785-6FBA-4FCF-9D55-7B8E7F157091");            
        }

        public static PackageWatcher Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PackageWatcher();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The timer is only configured here; createWatcher starts it on failure. AutoReset keeps
        /// it firing every 2000 ms until it is stopped.
        /// </summary>
        public PackageWatcher()
        {
            timer = new System.Timers.Timer(2000);
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            timer.AutoReset = true;
        }

        /// <summary>
        /// Keeps a Start call and a timer tick from building watchers at the same time.
        /// </summary>
        object watcherlock = new object();

        /// <summary>
        /// With bForce true, a running watcher is torn down and rebuilt; otherwise a running
        /// watcher is left as it is.
        /// </summary>
        public void Start(bool bForce = false)
        {            
            Log.WriteLine("PackageWatcher - " + "Start | " + "bForce = " + bForce.ToString());

            createWatcher(bForce);
        }

        /// <summary>
        /// The timer is stopped as well, so no retry rebuilds the watcher afterwards. The field
        /// keeps the disposed watcher, so IsStarted, not a null check, tells whether one is
        /// running.
        /// </summary>
        public void Stop()
        {
            if (watcher != null)
            {
                Log.WriteLine("PackageWatcher - " + "Stop");
                watcher.Dispose();
                IsStarted = false;
            }
            else
            {
                Log.WriteLine("PackageWatcher - " + "Stop : watcher is null");
            }

            if (timer.Enabled)
            {
                timer.Stop();
            }
        }

        public string GetUserName()
        {
            string username = null;
            lock (userNameLock)
            {
                try
                {                    
                    var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                    var user = searcher.Get().Cast<ManagementBaseObject>().First();
                    username = (string)user["UserName"];
                    LogManager.Instance.Log("PackageWatcher - GetUserName - username = " + username);

                    if (!String.IsNullOrEmpty(username) && username.Contains("\\"))
                    {
                        username = username.Substring(username.LastIndexOf('\\') + 1);
                    }                   
                }
                catch (Exception ex)
                {
                    LogManager.Instance.Log("PackageWatcher - GetUserName Exception = " + ex.Message);
                }
            }

            return username;
        }

        /// <summary>
        /// In service mode, the folder is the user's Local\Packages, tried from three sources in
        /// turn. A missing username or any exception in that step starts the retry timer and
        /// returns with IsStarted still false. Outside service mode, the path is built from
        /// Environment.UserName with no fallbacks.
        /// </summary>
        private void createWatcher(bool bForce = false)
        {
            lock(watcherlock)
            {
                try
                {
                    if (IsStarted)
                    {
                        // Forced restart: the old watcher is detached and disposed first, so two
                        // watchers never raise Created for the same folder.
                        if (bForce) // Helpdesk : 1757834, 1841158 - EnableLoopback call - watcher.Created event not try
                        {
                            watcher.EnableRaisingEvents = false;
                            watcher.Created -= watcher_Created;
                            watcher.Dispose();
                            watcher = null;
                            IsStarted = false;
                            Log.WriteLine("PackageWatcher - createWatcher - Forced start");
                        }
                        else
                        {
                            Log.WriteLine("PackageWatcher - createWatcher - already started");
                            return;
                        }
                    }


                    watcher = new FileSystemWatcher();
                    // Only directory-name changes are reported, so Created fires for new package
                    // folders and not for files.
                    watcher.NotifyFilter = NotifyFilters.DirectoryName;

                    // Watch All User Folder with Service. Helpdesk : 1809481
                    if (MainService.IsService())
                    {
                        try
                        {
                            string username = GetUserName();
                            if (String.IsNullOrEmpty(username))
                            {
                                Log.WriteLine("PackageWatcher - createWatcher - username is null");
                                if (!timer.Enabled)
                                {
                                    Log.WriteLine("PackageWatcher - createWatcher - username is null - timer.Start");
                                    timer.Start();
                                }
                                // IsStarted stays false, so the next timer tick tries the whole
                                // setup again.
                                return;
                            }
                            else
                            {
                                Log.WriteLine("PackageWatcher - createWatcher - username = " + username);
                            }

                            string _localPath = ModernAppService.Data.UserFolder.GetUserFolderPath(ModernAppService.Data.UserKnownFolder.LocalApplicationData, true) + "\\Packages";

                            Log.WriteLine("PackageWatcher - createWatcher - Registry path = " + _localPath);
                            if (!System.IO.Directory.Exists(_localPath))
                            {
                                _localPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Packages";
                                Log.WriteLine("PackageWatcher - createWatcher - SpecialFolder path = " + _localPath);

                                if (!System.IO.Directory.Exists(_localPath))
                                {
                                    _localPath = @"C:\Users\" + username + @"\AppData\Local\Packages";
                                    Log.WriteLine("PackageWatcher - createWatcher - username path = " + _localPath);
                                    if (!System.IO.Directory.Exists(_localPath))
                                    {
                                        Log.WriteLine("PackageWatcher - createWatcher - Can't find Local AppData Folder");
                                    }
                                }
                            }

                            Log.WriteLine("PackageWatcher - createWatcher - path = " + _localPath);
                            // If none of the three candidates exists, the last one is still
                            // assigned. FileSystemWatcher rejects a missing directory by throwing,
                            // which the catch below turns into a timer start.
                            watcher.Path = _localPath.Replace('\\', Path.DirectorySeparatorChar);
                        }
                        catch(Exception ex)
                        {
                            Log.WriteLine("PackageWatcher - createWatcher Exception = " + ex.Message);
                            if (!timer.Enabled)
                            {
                                Log.WriteLine("PackageWatcher - createWatcher Exception - timer.Start");
                                timer.Start();
                            }
                            return;
                        }
                    }
                    else
                    {
                        // Not checked for existence. If the folder is missing, the Path setter
                        // throws and the outer catch starts the retry timer.
                        watcher.Path = @"C:\Users\" + Environment.UserName + @"\AppData\Local\Packages";
                    }

                    watcher.Created += new FileSystemEventHandler(watcher_Created);
                    watcher.EnableRaisingEvents = true;
                    Log.WriteLine("PackageWatcher - createWatcher - Start watching = " + watcher.Path);
                    IsStarted = true;
                    // A successful setup ends the retries; afterwards EnableLoopbackApps is called
                    // once with null instead of a folder name.
                    if (timer.Enabled)
                    {
                        timer.Stop();
                    }

                    //Helpdesk : 1790035 - Windows service "BraviVex" is not starting up consistently
                    EnableLoopback.Instance.EnableLoopbackApps(null); 
                }
                catch(Exception ex)
                {
                    // Any failure disposes the partly built watcher and starts the retry timer,
                    // unless the timer is already running.
                    IsStarted = false;
                    if (watcher != null)
                    {
                        watcher.Dispose();
                    }
                    Log.WriteLine("PackageWatcher createWatcher - ex = " + ex.Message);
                    if(ex.InnerException != null)
                    {
                        Log.WriteLine("PackageWatcher createWatcher - ex - InnerException = " + ex.InnerException.Message);
                    }

                    if (timer == null)
                    {
                        Log.WriteLine("PackageWatcher createWatcher - ex - timer == null");
                    }
                    if (!timer.Enabled)
                    {
                        Log.WriteLine("PackageWatcher createWatcher - ex - timer.Start");
                        timer.Start();
                    }
                    else
                    {
                        Log.WriteLine("PackageWatcher createWatcher - ex - timer already started");
                    }
                }
            }            
        }


        /// <summary>
        /// e.Name is the new directory's name relative to the watched Packages folder.
        /// </summary>
        private void watcher_Created(object sender, FileSystemEventArgs e)
        {            
            Log.WriteLine("PackageWatcher - watcher_Created - " + e.Name);
            EnableLoopback.Instance.EnableLoopbackApps(e.Name);            
        }

        /// <summary>
        /// Get Local AppData Folder (SHGetKnownFolderPath API)
        /// </summary>
        /// <returns></returns>
        public string GetLocalAppFolder()
        {
            // Returns null when SHGetKnownFolderPath reports failure. On success, the string is
            // copied before the shell-allocated buffer is released with FreeCoTaskMem.
            string localAppFolder = null;
            IntPtr pPath;
            if (SHGetKnownFolderPath(KnownFolder.LocalAppData, 0, IntPtr.Zero, out pPath) == 0)
            {
                localAppFolder = Marshal.PtrToStringUni(pPath);
                Marshal.FreeCoTaskMem(pPath);
            }

            return localAppFolder;
        }

        /// <summary>
        /// Fires on a thread-pool thread every 2 seconds while the timer runs. The call is
        /// unforced, so it returns at once if a watcher is already running.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {            
            Log.WriteLine("PackageWatcher - timer_Elapsed - Try createWatcher");
            createWatcher();
        }
    }
}
