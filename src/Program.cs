/*
 * Reads up to three device sections from oem.ini in the program's startup folder and restarts each
 * configured device by disabling and then enabling it through SetupAPI, but only for sections
 * whose timing fits the single command-line argument. Main parses each section's ID into prefix,
 * vendor and product strings and maps its Type to a class GUID. GetStatus and SetDev both walk the
 * device list of every class and pick the first entry whose class GUID matches and whose hardware
 * ID string contains all three parts. Unless Check is 0, a device that GetStatus reports as
 * running or absent is left alone. Setup errors surface as ApplicationException from CheckError,
 * which Main turns into exit code 1 before moving on to the next section.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace devcheck
{
    static class Program
    {
        /// <summary>
        /// Class GUIDs that GetGuid returns for the ini Type values 0 to 4; each is compared with
        /// the class GUID of every enumerated device.
        /// </summary>
        private static Guid ImageGuid = new Guid("6bdd1fc6-810f-11d0-bec7-08002be2092f");
        private static Guid HidGuid = new Guid("745a17a0-74d3-11d0-b6fe-00a0c90f57da");
        private static Guid USBGuid = new Guid("36FC9E60-C465-11CF-8056-444553540000");//USB
        private static Guid BtGuid = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");//蓝牙
        private static Guid WlanGuid = new Guid("4d36e972-e325-11ce-bfc1-08002be10318");//wifi
        /// <summary>
        /// Differs from WlanGuid only in letter case, and Guid parsing ignores case, so the two
        /// values are equal and Type 2 and Type 3 select the same class.
        /// </summary>
        private static Guid Net3G = new Guid("4D36E972-E325-11CE-BFC1-08002BE10318");

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_CLASSINSTALL_HEADER
        {
            /// <summary>
            /// Set from Marshal.SizeOf in SetDev before the header is copied into
            /// SP_PROPCHANGE_PARAMS.
            /// </summary>
            public uint cbSize;
            public uint InstallFunction;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            /// <summary>
            /// Must hold Marshal.SizeOf of this struct before enumeration; because reserved is an
            /// IntPtr, that size depends on process bitness.
            /// </summary>
            public uint cbSize;
            public Guid classGuid;
            /// <summary>
            /// Devnode handle passed to CM_Get_DevNode_Status in GetStatus.
            /// </summary>
            public uint devInst;
            public IntPtr reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            /// <summary>
            /// The header comes first, so the whole struct can be passed as the class install
            /// parameters together with its full size.
            /// </summary>
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }

        private const uint DIGCF_DEFAULT = 0x00000001;  // only valid with DIGCF_DEVICEINTERFACE
        /// <summary>
        /// SetDev combines this with DIGCF_ALLCLASSES so that it lists only present devices.
        /// GetStatus uses DIGCF_ALLCLASSES alone, so it also sees devnodes that are not present.
        /// </summary>
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint DIGCF_PROFILE = 0x00000008;
        private const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        internal enum StateChangeAction
        {
            /// <summary>
            /// Cast to uint and stored in SP_PROPCHANGE_PARAMS.StateChange; Main passes only
            /// Disable (2) and Enable (1).
            /// </summary>
            Enable = 1,
            Disable,
            PropChange,
            Start,
            Stop
        }

        internal enum Scopes
        {
            /// <summary>
            /// SetDev always sends Global, together with HwProfile 0.
            /// </summary>
            Global = 1,
            ConfigSpecific = 2,
            ConfigGeneral = 4
        }

        // From WinError.h
        private const uint ERROR_INVALID_DATA = 0x0000000D;
        /// <summary>
        /// Marks the end of enumeration: GetStatus turns it into status 99, while SetDev turns it
        /// into a thrown error.
        /// </summary>
        private const uint ERROR_NO_MORE_ITEMS = 259;
        private const uint ERROR_ELEMENT_NOT_FOUND = 1168;
        private const uint DIF_PROPERTYCHANGE = 0x00000012;
        private const Int32   CR_SUCCESS        =   0;  // CONFIGRET(0x00000000),	// Success
        /// <summary>
        /// Values returned by GetStatus; 99 is returned separately when no matching device exists.
        /// </summary>
        private const int DeviceFailed = 0;
        private const int DeviceDisabled = 1;
        private const int DeviceStopping = 2;
        private const int DeviceRunning = 3;
        private const int DeviceProblem = 4;

        /// <summary>
        /// Status bits and problem code that GetStatus tests in a fixed order to classify a matched
        /// devnode.
        /// </summary>
        private const int DN_HAS_PROBLEM = 0x00000400;       // DevNode has a problem.         cr_win32_x86
        private const int CM_PROB_DISABLED = 22;
        private const int DN_PRIVATE_PROBLEM = 0x00008000;   // DevNode has a problem, driver layer special case.  cr_win32_x86
        private const int DN_STARTED = 0x00000008; 

        /// <summary>
        /// Copies the default string into retStr when the key or section is missing; Main passes
        /// "null" as that default and tests for it.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retStr,
            int bufferSize, string filePath);

        /// <summary>
        /// Called only when the section's class is USBGuid, to save, set and restore the mute state
        /// around the restart.
        /// </summary>
        [DllImport("AudioControlDLL.dll")]
        public static extern void CloseAdu();

        [DllImport("AudioControlDLL.dll")]
        public static extern int OpenAdu();

        [DllImport("AudioControlDLL.dll")]
        public static extern int GetMute();

        [DllImport("AudioControlDLL.dll")]
        public static extern int SetMute(int State);
        

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet,
            uint memberIndex,
            out SP_DEVINFO_DATA deviceInfoData);
        
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(
            IntPtr deviceInfoSet,
            [In]ref SP_DEVINFO_DATA deviceInfoData,
            [In] ref SP_PROPCHANGE_PARAMS classInstallParams,
            uint ClassInstallParamsSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevsW(
            [In] ref Guid ClassGuid,
            [MarshalAs(UnmanagedType.LPWStr)] string Enumerator,
            IntPtr parent,
            uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiChangeState(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(
            IntPtr DeviceInfoSet,
            [In] ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            out uint PropertyRegDataType,
            IntPtr PropertyBuffer,
            uint PropertyBufferSize,
            [In, Out] ref uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern Int32 CM_Get_DevNode_Status(ref Int32 pulStatus, ref Int32 pulProblemNumber, UInt32 dnDevInst, Int32 ulFlags);

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Without exactly one argument, Main returns before reading the ini file.
            if (args.Length != 1)
            {
                return;
            }
            string timing = args[0];

            // One buffer is reused for every ini read, and each call overwrites the previous
            // value.
            StringBuilder sb = new StringBuilder(255);
            string keyStrDef = "null";
            int size = 255;
            for (int index = 0; index < 3; index++)
            {
                //usb:0,bt:1,wlan:2,image:4
                GetPrivateProfileString("dev" + index, "Timing", keyStrDef, sb, size, Application.StartupPath + "\\oem.ini");
                // With argument "1", a section whose Timing is "1" or "2" is processed; a Timing
                // of "0" or a missing one, which reads as "null", skips the section.
                if (timing != sb.ToString() && sb.ToString() != "2")
                {
                    continue;
                }

                string id = "";
                // A section without an ID is skipped.
                GetPrivateProfileString("dev" + index, "ID", keyStrDef, sb, size, Application.StartupPath + "\\oem.ini");
                if(sb.ToString() == "null")
                {
                    continue;
                }

                id = sb.ToString();

                string prefix = "";
                string vendorId = "";
                string productId = "";

                string[] values, values1;
                try
                {
                    // Example: "USB\VID_1234&PID_5678" splits on the backslash into "USB" and
                    // "VID_1234&PID_5678". Splitting that on '&' and taking characters 4 to 7 of
                    // each part gives "1234" and "5678". A missing separator or a part shorter
                    // than eight characters throws, and the catch skips the section.
                    values = id.Split('\\');
                    prefix = values[0];

                    values1 = values[1].Split('&');

                    vendorId = values1[0].Substring(4, 4);
                    productId = values1[1].Substring(4, 4);

                    // Substring(4, 4) either returns four characters or throws, so only the prefix
                    // can be empty here, for example when the ID starts with a backslash.
                    if (prefix == "" || vendorId == "" || productId == "")
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
                
                string devType = "";
                // A missing Type leaves devType empty; GetGuid maps that to Guid.Empty, so the
                // section is skipped.
                GetPrivateProfileString("dev" + index, "Type", keyStrDef, sb, size, Application.StartupPath + "\\oem.ini");
                if (sb.ToString() != "null")
                {
                    devType = sb.ToString();
                }

                Guid guid = GetGuid(devType);
                if (guid == Guid.Empty)
                {
                    continue;
                }

                bool needCheck = true;
                // Any Check value other than "0", including a missing one, keeps the status check.
                GetPrivateProfileString("dev" + index, "Check", keyStrDef, sb, size, Application.StartupPath + "\\oem.ini");
                if (sb.ToString() == "0")
                {
                    needCheck = false;
                }
                if (needCheck)
                {
                    int status;
                    try
                    {
                        // A setup failure while reading status sets exit code 1 and skips the
                        // restart for this section only.
                        status = GetStatus(guid, prefix,vendorId,productId);
                    }
                    catch (ApplicationException)
                    {
                        Environment.ExitCode = 1;
                        continue;
                    }
                    // Only devices found disabled, with a problem, or not started get restarted.
                    // Status 99 means no matching devnode, so there is nothing to restart.
                    if (status == DeviceRunning || status == 99)
                    {
                        continue;
                    }
                }

                int mute = 0;
                // Holds for Type "0". The mute state is saved before the restart and restored
                // after it even when SetDev throws.
                if (guid == USBGuid)
                {
                    OpenAdu();
                    mute = GetMute();
                    SetMute(1);
                }

                // Disable then enable with a pause after each, giving the driver time to settle
                // before the next transition. If SetDev throws, the mute state is still restored,
                // the exit code is set to 1 and the next section is processed.
                try
                {
                    SetDev((uint)StateChangeAction.Disable, guid, prefix, vendorId, productId);
                    System.Threading.Thread.Sleep(3000);
                    SetDev((uint)StateChangeAction.Enable, guid, prefix, vendorId, productId);
                    System.Threading.Thread.Sleep(3000);
                }
                catch (ApplicationException)
                {
                    Environment.ExitCode = 1;
                }

                if (guid == USBGuid)
                {
                    SetMute(mute);
                    CloseAdu();
                }
            }
        }

        /// <summary>
        /// Maps the ini Type string "0" to "4" to a class GUID; any other value, including an empty
        /// string, gives Guid.Empty.
        /// </summary>
        private static Guid GetGuid(string guidType)
        {
            switch (guidType)
            {
                case "0":
                    return USBGuid;
                    
                case "1":
                    return BtGuid;
                    
                case "2":
                    return WlanGuid;

                case "3":
                    return Net3G;

                case "4":
                    return ImageGuid;

                default:
                    return Guid.Empty;
            }
        }

        /// <summary>
        /// Returns the status of the first devnode, present or not, that matches the class and all
        /// three ID parts. Returns 99 if none matches and throws ApplicationException on setup
        /// errors.
        /// </summary>
        private static int GetStatus(Guid devGuid,string prefix,string vendorId, string productId)
        {
            IntPtr deviceInfoSet = IntPtr.Zero;
            int devStatus = DeviceRunning;
            Guid EmptyGUID = Guid.Empty;
            try
            {
                //get the handle to all devices that match above parameters
                deviceInfoSet = SetupDiGetClassDevsW(ref EmptyGUID, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                // Reads the last Win32 error left by SetupDiGetClassDevsW and throws if it is
                // nonzero.
                CheckError("SetupDiGetClassDevs", -1);

                //loop through devices
                SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
                deviceInfoData.cbSize = (uint)Marshal.SizeOf(deviceInfoData);
                uint memberIndex = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(deviceInfoSet, memberIndex, out deviceInfoData);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        // device not found
                        devStatus = 99;
                        break;
                    }
                    CheckError("SetupDiEnumDeviceInfo", -1);

                    // The class check comes first, so the hardware ID property is read only for
                    // devices of the wanted class.
                    if (deviceInfoData.classGuid == devGuid)
                    {
                        // The hardware ID property is a multi-string, and its decoded form keeps
                        // the nulls between entries, so the Contains checks search every ID of the
                        // device together.
                        string id = GetStringPropertyForDevice(deviceInfoSet, deviceInfoData, 1u); // SPDRP_HARDWAREID
                        if (id != null && id.Contains(prefix) && id.Contains(vendorId) && id.Contains(productId))
                        {
                            Int32 pulStatus = 0, pulProblemNumber = 0;
                            // If this call does not return CR_SUCCESS, the loop moves on to the
                            // next device instead of stopping.
                            Int32 cr = CM_Get_DevNode_Status(ref pulStatus, ref pulProblemNumber, deviceInfoData.devInst, 0);
                            if (cr == CR_SUCCESS)
                            {
                                // This test must come before the general DN_HAS_PROBLEM test,
                                // because a disabled devnode also carries that bit and would
                                // otherwise be reported as DeviceProblem.
                                if ((pulStatus & DN_HAS_PROBLEM) != 0 && pulProblemNumber == CM_PROB_DISABLED)
                                {
                                    devStatus = DeviceDisabled;
                                    break;
                                }
                                else if ((pulStatus & DN_HAS_PROBLEM) != 0)
                                {
                                    devStatus = DeviceProblem;
                                    break;
                                }
                                else if ((pulStatus & DN_PRIVATE_PROBLEM) != 0)
                                {
                                    devStatus = DeviceProblem;
                                    break;
                                }
                                else if ((pulStatus & DN_STARTED) != 0)
                                {
                                    devStatus = DeviceRunning;
                                    break;
                                }
                                else
                                {
                                    // The device matched with no problem bits but is not started.
                                    devStatus = DeviceStopping;
                                    break;
                                }
                            }
                        }
                    }
                    memberIndex++;
                }
            }
            finally
            {
                // Runs even when CheckError has thrown, so the device list is released on every
                // path.
                if (deviceInfoSet != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
            }
            return devStatus;
        }

        /// <summary>
        /// Applies one state change (Enable or Disable) to the first present device matching the
        /// same class and ID rules as GetStatus, so a devnode left by an unplugged device is not
        /// changed instead. Throws ApplicationException if no device matches or any setup call
        /// reports an error.
        /// </summary>
        private static void SetDev(uint action, Guid devGuid, string prefix, string vendorId, string productId)
        {
            IntPtr deviceInfoSet = IntPtr.Zero;
            Guid EmptyGUID = Guid.Empty;
            
            try
            {
                //get the handle to all devices that match above parameters
                deviceInfoSet = SetupDiGetClassDevsW(ref EmptyGUID, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                CheckError("SetupDiGetClassDevs", -1);

                //loop through devices
                SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
                deviceInfoData.cbSize = (uint)Marshal.SizeOf(deviceInfoData);
                uint memberIndex = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(deviceInfoSet, memberIndex, out deviceInfoData);
                    // Passing a nonzero code forces CheckError to throw, so reaching the end of
                    // the list without a match fails the call.
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        CheckError("No device found matching filter.", 851967);
                    CheckError("SetupDiEnumDeviceInfo", -1);

                    if (deviceInfoData.classGuid == devGuid)
                    {
                        string id = GetStringPropertyForDevice(deviceInfoSet, deviceInfoData, 1u); // SPDRP_HARDWAREID
                        if (id != null && id.Contains(prefix) && id.Contains(vendorId) && id.Contains(productId))
                        {
                            SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                            //initialise "header" structure
                            header.cbSize = (uint)Marshal.SizeOf(header);
                            // Tells the class installer that these parameters describe a property
                            // change, which is what SetupDiChangeState carries out.
                            header.InstallFunction = DIF_PROPERTYCHANGE;

                            //initialise "propchangeparams" structure
                            SP_PROPCHANGE_PARAMS propchangeparams = new SP_PROPCHANGE_PARAMS();
                            propchangeparams.ClassInstallHeader = header;
                            propchangeparams.StateChange = action;
                            propchangeparams.Scope = (uint)Scopes.Global;
                            propchangeparams.HwProfile = 0;

                            //disable or enable device
                            SetupDiSetClassInstallParams(deviceInfoSet, ref deviceInfoData, ref propchangeparams, (uint)Marshal.SizeOf(propchangeparams));
                            CheckError("SetupDiSetClassInstallParams", -1);

                            // Applies the parameters stored by the previous call; swapping the two
                            // calls would change the device using parameters that are not yet set.
                            SetupDiChangeState(deviceInfoSet, ref deviceInfoData);
                            CheckError("SetupDiChangeState", -1);

                            // Only the first matching device is changed, even if several match.
                            break;
                        }
                    }
                    memberIndex++;
                }
            }
            finally
            {
                if (deviceInfoSet != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
            }
        }

        /// <summary>
        /// With the default -1 the code is taken from the last Win32 error; any other value is used
        /// directly. Any nonzero result throws ApplicationException, and zero returns silently.
        /// </summary>
        private static void CheckError(string message, int lasterror = -1)
        {
            int error = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
            if (error != 0)
                throw new ApplicationException(
                    string.Format("Error disabling hardware device (Code {0}): {1}", error, message));
        }

        /*
         * Queries the device for the specified propID
         * Property returned as string (unicode)
         */
        static private string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, uint propId)
        {
            uint proptype;
            IntPtr ptrBuf = IntPtr.Zero;
            try
            {
                // 512 bytes holds 256 UTF-16 characters; the call is made without resizing, so a
                // longer property fails with ERROR_INSUFFICIENT_BUFFER and CheckError throws.
                uint bufsize = 512;
                // The buffer is freed in the finally block on every path, including the early null
                // return and a throw.
                ptrBuf = Marshal.AllocHGlobal((int)bufsize);

                // get the buffer data
                uint requiredSize = 0;
                SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out proptype, ptrBuf, bufsize, ref requiredSize);
                int lastErr = Marshal.GetLastWin32Error();
                // Returning null lets GetStatus and SetDev skip devices that have no such property
                // instead of failing.
                if (lastErr == ERROR_INVALID_DATA)
                    return null;   // property not there
                CheckError("SetupDiGetDeviceProperty", lastErr);

                // requiredSize is the size the property needs, which fits in the buffer once the
                // call has succeeded.
                byte[] buffer = new byte[requiredSize];
                // Only requiredSize bytes are copied, so the unused tail of the buffer is left
                // out.
                Marshal.Copy(ptrBuf, buffer, 0, (int)requiredSize);

                // Decodes UTF-16 little-endian; the embedded and trailing null characters stay in
                // the returned string.
                return Encoding.Unicode.GetString(buffer);
            }
            finally
            {
                if (ptrBuf != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptrBuf);
            }
        }

    }
}
