/*
 * Finds USB Bluetooth devices and, when one matches, reinstalls and restarts a service through
 * external programs. GetBluetoothDevice asks SetupAPI for a device information set covering every
 * class and walks it by index. For each device in the Bluetooth class it reads the hardware ID
 * through GetStringPropertyForDevice and tests it for fixed substrings. Main acts only when that
 * search returns 1: it runs the service executable with -remove, sleeps, runs it with -install,
 * and then starts the service with sc.exe. CheckError turns a nonzero Win32 error into an
 * ApplicationException, and nothing in this file catches it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace BTFix
{
    static class Program
    {
        #region PInvoke

        /// <summary>
        /// Fills deviceInfoData for the device at memberIndex in the set. GetBluetoothDevice calls
        /// it with indices counting up from 0.
        /// </summary>
        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet,
            uint memberIndex, out SP_DEVINFO_DATA deviceInfoData);

        /// https://msdn.microsoft.com/en-us/library/windows/hardware/ff550821.aspx
        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(
            IntPtr handle);

        /// https://msdn.microsoft.com/en-us/library/windows/hardware/ff549525.aspx
        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet,
            [In()] ref SP_DEVINFO_DATA deviceInfoData, [In()] ref SP_PROPCHANGE_PARAMS classInstallParams, uint ClassInstallParamsSize);

        /// https://msdn.microsoft.com/en-us/library/windows/hardware/ff551069.aspx
        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(
            [In()] ref Guid ClassGuid,
            [MarshalAs(UnmanagedType.LPWStr)] string Enumerator,
            IntPtr parent,
            uint flags);

        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiChangeState(
            IntPtr deviceInfoSet,
            [In()] ref SP_DEVINFO_DATA deviceInfoData
            );

        /// http://msdn.microsoft.com/en-us/library/windows/hardware/ff551967(v=vs.85).aspx
        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(
            IntPtr DeviceInfoSet,
            [In()] ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            out uint PropertyRegDataType,
            IntPtr PropertyBuffer,
            uint PropertyBufferSize,
            [In()][Out()] ref uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int CM_Get_DevNode_Status(
                       ref int pulStatus,
                       ref int pulProblemNumber,
                       uint dnDevInst,
                       int ulFlags
                   );


        /// <summary>
        /// These values go into SP_PROPCHANGE_PARAMS.Scope and say whether a state change applies
        /// globally or to one hardware profile.
        /// </summary>
        internal enum Scopes
        {
            Global = 0x00000001,
            ConfigSpecific = 0x00000002,
            ConfigGeneral = 0x00000004
        }
        //https://msdn.microsoft.com/en-us/library/windows/hardware/ff541257.aspx
        // Yes, this is an incomplete enum, only the options needed have since
        // been declared in this enumeration.
        internal enum StateChangeAction
        {
            Enable = 0x00000001,
            Disable = 0x00000002,
            PropChange = 0x00000003,
            Start = 0x00000004,
            Stop = 0x00000005
        }


        [StructLayout(LayoutKind.Sequential)]
        private struct SP_CLASSINSTALL_HEADER
        {
            public UInt32 cbSize;
            public UInt32 InstallFunction;
        }

        /// <summary>
        /// The sequential layout mirrors the native structure, and cbSize must be set before the
        /// struct is passed in. Because reserved is an IntPtr, the size differs between 32-bit and
        /// 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid classGuid;
            public UInt32 devInst;
            public IntPtr reserved;
        }

        /// <summary>
        /// The header comes first so the block can be passed as class install parameters;
        /// StateChange takes a StateChangeAction value and Scope takes a Scopes value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            /// <summary>
            /// Before calling SetupDiSetClassInstallParams, this member must be initialized
            /// to sizeof(SP_CLASSINSTALL_HEADER).
            /// </summary>
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public UInt32 StateChange;
            public UInt32 Scope;
            public UInt32 HwProfile;
        }


        // flags from setupapi.h
        const uint DIGCF_DEFAULT = 1;
        const uint DIGCF_PRESENT = 2;
        const uint DIGCF_ALLCLASSES = 4;
        const uint DIGCF_PROFILE = 8;
        const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        const uint ERROR_INVALID_DATA = 13;
        const uint ERROR_NO_MORE_ITEMS = 259;
        const uint ERROR_ELEMENT_NOT_FOUND = 1168;
        const uint DIF_PROPERTYCHANGE = 0x00000012;

        // CONFIGRET from cfgmgr32.h
        const int CR_SUCCESS = 0;
        /// <summary>
        /// Setup class GUID that GetBluetoothDevice compares with each device's classGuid.
        /// </summary>
        private static Guid Bluetooth = new Guid(@"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}");
        #endregion

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
	    // The result is 1 when a matching device was found and 99 when the whole list was walked
	    // without a match. Any other outcome surfaces as an exception from CheckError.
	    int ret = GetBluetoothDevice();

            if (ret ==1 )
            {

                // The -remove run is not waited on, so the fixed three-second sleep below is the
                // only gap before -install starts.
                Process p = new Process();

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = "ibtsiva.exe";
                startInfo.Arguments = "-remove";
                p.StartInfo = startInfo;
                p.Start();

                // Wait a bit not to break the service
                System.Threading.Thread.Sleep(3000);

                Process p1 = new Process();
                ProcessStartInfo info = new ProcessStartInfo();
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.FileName = "ibtsiva.exe";
                info.Arguments = "-install";
                p1.StartInfo = info;
                // The install must finish before sc.exe starts the service it installs.
                p1.Start();
                p1.WaitForExit();
                Process p2 = new Process();
                ProcessStartInfo info2 = new ProcessStartInfo();
                info2.WindowStyle = ProcessWindowStyle.Hidden;
                info2.FileName = "sc.exe";
                info2.Arguments = "start ibtsiva";
                p2.StartInfo = info2;
                // The service start is launched and never waited on, so Main returns, and the
                // program ends, right after starting sc.exe.
                p2.Start();

            }
        }

        const int DN_HAS_PROBLEM = 0x00000400;
        const int CM_PROB_DISABLED = 0x00000016;

        const int DN_PRIVATE_PROBLEM =  0x00008000;
        const int DN_STARTED = 0x00000008;
        /// <summary>
        /// Device status codes; nothing in this program uses them.
        /// </summary>
        const int DeviceFailed = 0;
        const int DeviceDisabled = 1;
        const int DeviceStopping = 2;
        const int DeviceRunning = 3;
        const int DeviceProblem = 4;
        /// <summary>
        /// Guid.Empty with DIGCF_ALLCLASSES builds a set covering devices of all classes.
        /// DIGCF_PRESENT is not passed, so the set can also include devices that are not currently
        /// present.
        /// </summary>
        static int GetBluetoothDevice()
        {
            Guid g = Guid.Empty;

            IntPtr info = IntPtr.Zero;
            try
            {
                // Use DiGetClassDevs to get a device info set to work with
                info = SetupDiGetClassDevsW(ref g, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                // The last Win32 error must be read right after the native call, before any other
                // call that could change it.
                CheckError("SetupDiGetClassDevs");
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                // The native side rejects the struct unless cbSize matches its size in this
                // process.
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                // Enumerate the device list, looking for the device we are interested in
                for (; ; )
                {
                    // The boolean result is ignored. The end of the list is detected only by the
                    // last error being ERROR_NO_MORE_ITEMS, for example once i reaches the number
                    // of devices in the set.
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)  // Exhausted the list?
                        return 99;
                    CheckError("SetupDiEnumDeviceInfo");
                    if (devdata.classGuid == Bluetooth)
                    {
                            // The hardware ID is a multi-string, but it is decoded into one string
                            // with its null separators kept. Contains therefore searches every ID
                            // in the list together, so all three substrings may come from
                            // different entries.
                            string hardwareid = GetStringPropertyForDevice(info, devdata, 1); // SPDRP_HARDWAREID
                         if (hardwareid != null && hardwareid.Contains("USB") && hardwareid.Contains("8087") && hardwareid.Contains("0A2A")) 
                              return 1;
                    }
                    i++;
                }
            }
            finally
            {
                // Runs on every exit: return 1, return 99, or an exception from CheckError.
                if (info != IntPtr.Zero)
                    SetupDiDestroyDeviceInfoList(info);
            }
        }
        /// <summary>
        /// The default of -1 means the current last Win32 error is read. A caller passes lasterror
        /// when it captured the value earlier, and that value is then used as given. An error of 0
        /// counts as success.
        /// </summary>
        private static void CheckError(string message, int lasterror = -1)
        {
            int error = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
            if (error != 0)
                throw new ApplicationException(string.Format("Error disabling hardware device (Code {0}): {1}", error, message));
        }

        #region Device Property
        /// <summary>
        /// Reads a device registry property into unmanaged memory and returns it decoded as UTF-16.
        /// It returns null when the property reports ERROR_INVALID_DATA.
        /// </summary>
        static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, uint propId)
        {
            IntPtr propValue = IntPtr.Zero;
            uint regDataType;

            try
            {
                uint bufferSize = 512;
                propValue = Marshal.AllocHGlobal((int)bufferSize);
                uint ret = 0;
                // The buffer starts at 512 bytes; RequiredSize comes back as the full size needed, so
                // a larger property gets a buffer of that size and is read again.
                SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out regDataType, propValue, bufferSize, ref ret);
                // Example: a 700-byte property sets ret to 700 on the first call. The buffer is
                // then grown to 700 and the property is read again.
                if (ret > bufferSize)
                {
                    bufferSize = ret;
                    propValue = Marshal.ReAllocHGlobal(propValue, (IntPtr)bufferSize);
                    SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out regDataType, propValue, bufferSize, ref ret);
                }
                // Copies exactly the byte count the last call reported, so a property of 512 bytes
                // or less is taken from the first call alone.
                byte[] value = new byte[ret];
                Marshal.Copy(propValue, value, 0, (int)ret);
                // This error code belongs to the last native call. ERROR_INVALID_DATA yields null,
                // which GetBluetoothDevice treats as no match, while any other nonzero code
                // throws.
                int err = Marshal.GetLastWin32Error();
                if (err == ERROR_INVALID_DATA) return null;
                CheckError("SetupDiGetDeviceProperty", err); 
                return Encoding.Unicode.GetString(value);
            }
            finally
            {
                // propValue holds the pointer returned by ReAllocHGlobal when the buffer grew, so
                // the memory currently in use is the memory freed.
                if (propValue != IntPtr.Zero) Marshal.FreeHGlobal(propValue);
            }
        }
        #endregion
    }
}
