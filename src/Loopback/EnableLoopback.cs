/*
 * Grants loopback network access to app containers whose container name contains a fixed publisher
 * fragment, while keeping containers that already have it. EnableLoopbackApps acts only inside the
 * service process and runs under one lock. It may first poll the firewall's container list until a
 * named package appears. It then rebuilds the shared loopbackEnableApps list: first from the
 * current exemption set (SIDs only), then adds names and new matching containers from a full
 * container enumeration. SetLoopbackEnable then hands the whole list to
 * NetworkIsolationSetAppContainerConfig in one call, which is why the current exemptions are read
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Management.Deployment;
using LogManagerNameSpace;

namespace ModernAppService.Loopback
{
    internal class EnableLoopback
    {
        /// <summary>
        /// Publisher fragment. EnableLoopbackApps lowercases the package name before matching it,
        /// but GetLoopbackApps matches container names case-sensitively.
        /// </summary>
        private const string PublisherHash = "wyx1vj98g3asy";

        private static EnableLoopback _instance;
        /// <summary>
        /// Created on first access; the singleton is what EnableLoopbackApps' callers share.
        /// </summary>
        public static EnableLoopback Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new EnableLoopback();
                return _instance;
            }
        }
        /// <summary>
        /// Working list shared by the three steps of EnableLoopbackApps. GetLoopbackEnabledApps
        /// clears it, so nothing carries over between calls.
        /// </summary>
        private List<LOOPBACK_APP> loopbackEnableApps = new List<LOOPBACK_APP>();

        /// <summary>
        /// Serializes the whole read, merge and write sequence, so two package events cannot
        /// interleave their lists.
        /// </summary>
        private object loopbackLock = new object();
        #region Import from Win32

        /// <summary>
        /// Takes a count and an array of SIDs; the code treats any nonzero return as failure.
        /// </summary>
        [DllImport("FirewallAPI.dll", EntryPoint = "NetworkIsolationSetAppContainerConfig")]
        private static extern UInt32 NetworkIsolationSetAppContainerConfig(UInt32 pdwCntACs, SID_AND_ATTRIBUTES[] appContainerSids);

        /// <summary>
        /// Returns the current exemption set as a native array of SID_AND_ATTRIBUTES, walked
        /// element by element with pointer arithmetic.
        /// </summary>
        [DllImport("FirewallAPI.dll", EntryPoint = "NetworkIsolationGetAppContainerConfig")]
        private static extern UInt32 NetworkIsolationGetAppContainerConfig(out UInt32  pdwCntACs, out IntPtr ppContainerSids);

        /// <summary>
        /// Returns a native array of INET_FIREWALL_APP_CONTAINER that must be released with
        /// NetworkIsolationFreeAppContainers, passing the array's start pointer.
        /// </summary>
        [DllImport("FirewallAPI.dll", EntryPoint = "NetworkIsolationEnumAppContainers")]
        private static extern UInt32 NetworkIsolationEnumAppContainers(UInt32 Flags, out UInt32 pdwCntPublicACs, out IntPtr ppACs);

        [DllImport("FirewallAPI.dll", EntryPoint = "NetworkIsolationFreeAppContainers")]
        private static extern void NetworkIsolationFreeAppContainers(IntPtr pACs);
        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        static extern UInt32 GetLastError();

        [DllImport("advapi32.dll", SetLastError = true)]
        static internal extern bool ConvertStringSidToSid(string strSid, out IntPtr pSid);

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool ConvertSidToStringSid(
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I1, SizeParamIndex = 1)] 
            byte[] pSID, out IntPtr ptrSid);

        /// <summary>
        /// Overload for SIDs that live in native memory, as the pointers inside the enumerated
        /// structs do.
        /// </summary>
        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool ConvertSidToStringSid( IntPtr pSid, out string strSid);

        #endregion
        #region Win32 Structs

        /// <summary>
        /// GetLoopbackApps tries NETISO_FLAG_MAX first and falls back to FORCE_COMPUTE_BINARIES
        /// only when the first call fails or finds nothing.
        /// </summary>
        private enum NETISO_FLAG : int
        {
            NETISO_FLAG_FORCE_COMPUTE_BINARIES = 0x00000001,
            NETISO_FLAG_MAX = 0x00000002
        }
        [StructLayoutAttribute(LayoutKind.Sequential)]
        internal struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public UInt32 Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct INET_FIREWALL_AC_BINARIES
        {
            public UInt32     count;
            public IntPtr     binaries;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct INET_FIREWALL_AC_CAPABILITIES
        {
            public UInt32     count;
            public IntPtr     capabilities;
        }
        /// <summary>
        /// Field order must match the native struct, because the arrays are walked by adding
        /// Marshal.SizeOf of this type per element.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode )]
        internal struct INET_FIREWALL_APP_CONTAINER
        {
            internal IntPtr appContainerSid;
            internal IntPtr userSid;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string appContainerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string displayName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string description;
            internal INET_FIREWALL_AC_CAPABILITIES capabilities;
            internal INET_FIREWALL_AC_BINARIES binaries;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string workingDirectory;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string packageFullName;
        }

        /// <summary>
        /// strSID is the key for matching entries. Attributes is never filled from here, and
        /// SetLoopbackEnable always sends 0.
        /// </summary>
        public struct LOOPBACK_APP
        {
            public string strSID;
            public UInt32 Attributes;
            public string appContainerName;
            public string appDisplayName;
        }

        #endregion

        public EnableLoopback()
        {

        }
        /// <summary>
        /// AppName is a package full name or null. Null means no single package to wait for; every
        /// matching container and every existing exemption is then written back.
        /// </summary>
        public void EnableLoopbackApps(string AppName)
        {
            lock (loopbackLock)
            {
                // Outside the service process nothing is changed.
                if (!MainService.IsService())
                {
                    return;
                }
                Log.WriteLine("EnableLoopback - EnableLoopbackApps");
                // That marker is handled as a full refresh with no particular package to wait for.
                if (AppName != null && AppName.Contains("DeletedAllUserPackages"))
                {
                    AppName = null;
                    Log.WriteLine("EnableLoopback - DeletedAllUserPackages Detected - Try EnableLoopback");
                }
                if (AppName != null)
                {
                    // Packages from other publishers leave the exemption set untouched.
                    if (!AppName.ToLower().Contains(PublisherHash))
                    {
                        return;
                    }
                    int index = AppName.IndexOf('_');
                    AppName = AppName.Substring(0, index);
                }

                // Wait until app install Completed
                CheckAppInstalling(AppName);

                // Get All app data
                GetLoopbackEnabledApps();
                // Must follow GetLoopbackEnabledApps, because it looks up each container's SID in
                // the list that call fills.
                GetLoopbackApps();

                // Process Loopback enable applicaiton..
                SetLoopbackEnable();
            }
        }
        /// <summary>
        /// Polls up to 1000 times with 100 ms sleeps, about 100 seconds, until a container name
        /// contains AppName case-insensitively. A null AppName returns at once. On timeout it
        /// returns silently, and the caller carries on anyway.
        /// </summary>
        private void CheckAppInstalling(string AppName)
        {
            UInt32 pdwCntPublicACs = 0;

            IntPtr ppACs = IntPtr.Zero;
            GCHandle handle0, handle1;

            int structSize = 0;
            IntPtr ptrBase = IntPtr.Zero;
            if (AppName != null)
            {
                bool IsFound = false;
                // Wait until app install Completed
                for (int count = 0; count < 1000; count++)
                {

                    handle0 = GCHandle.Alloc(pdwCntPublicACs, GCHandleType.Pinned);
                    handle1 = GCHandle.Alloc(ppACs, GCHandleType.Pinned);
                    NetworkIsolationEnumAppContainers((UInt32)NETISO_FLAG.NETISO_FLAG_MAX, out pdwCntPublicACs, out ppACs);
                    // Saves the array's start, since ppACs is advanced during the scan and the
                    // free call needs the original pointer.
                    ptrBase = ppACs;
                    structSize = Marshal.SizeOf(typeof(INET_FIREWALL_APP_CONTAINER));

                    for (UInt32 i = 0; i < pdwCntPublicACs; i++)
                    {
                        INET_FIREWALL_APP_CONTAINER appContainer = (INET_FIREWALL_APP_CONTAINER)Marshal.PtrToStructure(ppACs, typeof(INET_FIREWALL_APP_CONTAINER));
                        if (appContainer.appContainerName.ToLower().Contains(AppName.ToLower()))
                        {
                            // Setting count to 1000 also ends the outer loop; the later break does
                            // the same.
                            count = 1000;
                            IsFound = true;
                            break;
                        }
                        else
                        {
                            // Moves to the next element. After i steps the pointer is the start
                            // plus i times structSize.
                            ppACs = new IntPtr((long)ppACs + structSize);
                        }

                    }
                    if (handle0.IsAllocated)
                    {
                        handle0.Free();
                    }
                    if (handle1.IsAllocated)
                    {
                        handle1.Free();
                    }

                    // Each enumeration allocates a fresh native array, so it is freed on every
                    // pass before the next attempt.
                    NetworkIsolationFreeAppContainers(ptrBase);
                    if (!IsFound)
                    {
                        Log.WriteLine("EnableLoopback - Waiting " + AppName + " install completed");
                        Thread.Sleep(100);
                    }
                    else
                    {
                        Log.WriteLine("EnableLoopback - " + AppName + " - install completed");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the current exemption set into one entry per SID, with only strSID filled;
        /// GetLoopbackApps adds names later. On a nonzero return the list stays empty, so only
        /// publisher-matched containers get written back.
        /// </summary>
        private void GetLoopbackEnabledApps()
        {
            UInt32 pdwCntACs = 0;
            IntPtr ppACs = IntPtr.Zero;
            GCHandle handle0 = GCHandle.Alloc(pdwCntACs, GCHandleType.Pinned);
            GCHandle handle1 = GCHandle.Alloc(ppACs, GCHandleType.Pinned);

            UInt32 ret = NetworkIsolationGetAppContainerConfig(out pdwCntACs, out ppACs);

            int iStructSize = Marshal.SizeOf(typeof(SID_AND_ATTRIBUTES));
            Log.WriteLine("EnableLoopback - GetLoopbackEnabledApps - size = " + pdwCntACs+", retval = "+ret);

            // Cleared regardless of the result, so the list holds only this call's data.
            loopbackEnableApps.Clear();
            if (ret == 0)
            {
                for (int i = 0; i < (int)pdwCntACs; i++)
                {
                    SID_AND_ATTRIBUTES sidAndAttr = (SID_AND_ATTRIBUTES)Marshal.PtrToStructure(ppACs, typeof(SID_AND_ATTRIBUTES));
                    LOOPBACK_APP enableApp =new LOOPBACK_APP();

                    ConvertSidToStringSid(sidAndAttr.Sid, out enableApp.strSID);
                    loopbackEnableApps.Add(enableApp);
                    ppACs = new IntPtr((long)ppACs + iStructSize);
                }
            }

            if (handle0.IsAllocated)
            {
                handle0.Free();
            }
            if (handle1.IsAllocated)
            {
                handle1.Free();
            }


        }

        /// <summary>
        /// Entries already exempt get their names, and containers matching PublisherHash that are
        /// not yet listed are appended. An exempt SID with no matching container keeps only its SID
        /// and is logged as "No name" later.
        /// </summary>
        private void GetLoopbackApps()
        {
            IntPtr ppACs = IntPtr.Zero;
            UInt32 pdwCntPublicACs = 0;
            GCHandle handle0, handle1;

            int structSize = 0;
            IntPtr ptrBase = IntPtr.Zero;

            handle0 = GCHandle.Alloc(pdwCntPublicACs, GCHandleType.Pinned);
            handle1 = GCHandle.Alloc(ppACs, GCHandleType.Pinned);    
            UInt32 returnValue = NetworkIsolationEnumAppContainers((UInt32)NETISO_FLAG.NETISO_FLAG_MAX, out pdwCntPublicACs, out ppACs);
            Log.WriteLine("EnableLoopback - GetLoopbackApps - Installed app count1 = " + pdwCntPublicACs+", retval = "+ returnValue);
            // Retries with the other flag when the first call fails or reports zero containers.
            if (returnValue != 0 || pdwCntPublicACs == 0)
            {
                returnValue = NetworkIsolationEnumAppContainers((UInt32)NETISO_FLAG.NETISO_FLAG_FORCE_COMPUTE_BINARIES, out pdwCntPublicACs, out ppACs);
                Log.WriteLine("EnableLoopback - GetLoopbackApps - Installed app count2 = " + pdwCntPublicACs + ", retval = " + returnValue);
            }
                ptrBase = ppACs;
            structSize = Marshal.SizeOf(typeof(INET_FIREWALL_APP_CONTAINER));

            // 가용할 수 있는 App 리스트..
            for (UInt32 i = 0; i < pdwCntPublicACs; i++)
            {
                
                INET_FIREWALL_APP_CONTAINER appContainer = (INET_FIREWALL_APP_CONTAINER)Marshal.PtrToStructure(ppACs, typeof(INET_FIREWALL_APP_CONTAINER));

                string strSid;
                ConvertSidToStringSid(appContainer.appContainerSid, out strSid);
                        
                // Exact string match on SIDs, which are compared as text because both sides come
                // from the same conversion function.
                int index = loopbackEnableApps.FindIndex(x => x.strSID == strSid);
                if (index >= 0)
                {
                    // LOOPBACK_APP is a struct, so the indexer returns a copy; the write-back
                    // below is what stores the names.
                    var findInfo = loopbackEnableApps[index];
                    findInfo.appContainerName = appContainer.appContainerName;
                    findInfo.appDisplayName = appContainer.displayName;
                    loopbackEnableApps[index] = findInfo;
                }

                else if(appContainer.appContainerName.Contains(PublisherHash))
                {
                    LOOPBACK_APP loopbackApp = new LOOPBACK_APP();
                    ConvertSidToStringSid(appContainer.appContainerSid, out loopbackApp.strSID);
                    loopbackApp.appContainerName = appContainer.appContainerName;
                    loopbackApp.appDisplayName = appContainer.displayName;
                    loopbackEnableApps.Add(loopbackApp);
                }
                
                // Advanced for every container, matched or not, so the pointer stays aligned with
                // i.
                ppACs = new IntPtr((long)ppACs + structSize);
            }
            if (handle0.IsAllocated)
            {
                handle0.Free();
            }
            if (handle1.IsAllocated)
            {
                handle1.Free();
            }

            // Freed through the saved start pointer, not the advanced one.
            NetworkIsolationFreeAppContainers(ptrBase);
        }

        /// <summary>
        /// Converts each string SID back to a native SID and submits the full list in one call. An
        /// empty list submits a count of 0. Any exception is logged and swallowed.
        /// </summary>
        private void SetLoopbackEnable()
        {
            try
            {
                SID_AND_ATTRIBUTES[] sidAttrs = new SID_AND_ATTRIBUTES[loopbackEnableApps.Count];

                UInt32 count = 0;
                Log.WriteLine("SetLoopbackEnable - Total Count = " + loopbackEnableApps.Count);
                foreach (var item in loopbackEnableApps)
                {
                    if (string.IsNullOrEmpty(item.appDisplayName))
                    {
                        Log.WriteLine("SetLoopbackEnable - Add - No name - " + item.strSID);
                    }
                    else
                    {
                        Log.WriteLine("SetLoopbackEnable - Add - " + item.appDisplayName);
                    }

                    // Every entry is sent with attributes 0.
                    sidAttrs[count].Attributes = 0x00000000;
                   
                    ConvertStringSidToSid(item.strSID, out sidAttrs[count].Sid);
                    count++;
                }

                // count equals the list's length, because every entry is added without filtering.
                uint retval = NetworkIsolationSetAppContainerConfig(count, sidAttrs);

                if (retval != 0)
                {
                    // Failure is only logged; there is no retry.
                    Log.WriteLine(string.Format("EnableLoopback - Enable NetworkIsolationSetAppContainerConfig fail.. return value = {0}... GetLastError code = {1}", retval, GetLastError()));
                }
                else
                {
                    Log.WriteLine("EnableLoopback - Enable NetworkIsolationSetAppContainerConfig - Success");
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("EnableLoopback - SetLoopbackEnable - ex = " + ex.Message);
            }
        }
    }
}
