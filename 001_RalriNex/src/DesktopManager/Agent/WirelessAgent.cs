/*
 * Turns the wireless LAN and Bluetooth radios on or off and reads their state through a vendor WMI
 * object in root\wmi. The constructor binds a ManagementObject to a fixed instance path and
 * records whether that threw. Every later call goes through ExecMethod, which picks a method
 * descriptor by index, fills its inputs from a reused array, invokes the method and copies the
 * named outputs into the descriptor. SetDeviceStatus uses descriptor 0 with two inputs, and
 * GetDeviceStatus uses descriptor 1, then reads its single output back.
 */
using System;
using System.Management;

namespace DesktopManager.Agent
{
    class WirelessAgent
    {
        private const string WMI_SCOPE = @"\\.\root\wmi";
        private const string WMI_PATH = @"BRIVERIAManagement.InstanceName=""ACPI\\PNP0C14\\ASUSWMI_0""";

        /// <summary>
        /// The low 16 bits of a status word hold the on/off value.
        /// </summary>
        private const uint DEVICE_MASK_ON_OFF = 0xFFFF;
        /// <summary>
        /// Bit 16 set means the device exists. For example, 0x10001 reads as present and on, while
        /// 0x00001 is treated as a failed query because this bit is clear.
        /// </summary>
        private const uint DEVICE_BIT_EXISTING = 0x10000;
        private const uint DEVICE_ON = 0x00000001;
        private const uint DEVICE_OFF = 0x00000000;

        private const uint DEVICE_ID_WIRELESSLAN = 0x00010011;
        private const uint DEVICE_ID_BLUETOOTH   = 0x00010013;

        /// <summary>
        /// Gates ExecMethod, so no WMI call is attempted when binding failed.
        /// </summary>
        private bool bWmiInit = false;
        private ManagementObject ClassInstance;
        
        /// <summary>
        /// The order matters because callers use fixed indexes: 0 is device_ctrl and 1 is
        /// device_status.
        /// </summary>
        private WmiMethodInfo[] WmiMethodList;
        /// <summary>
        /// Sized 1 and 2 to match the InName lengths of the two descriptors, since ExecMethod
        /// rejects a length mismatch.
        /// </summary>
        private UInt32[] Input1;
        private UInt32[] Input2;

        /// <summary>
        /// Describes one WMI method by its parameter names. OutValue holds one slot per output name
        /// and is null when the method has no outputs.
        /// </summary>
        private class WmiMethodInfo
        {
            public readonly string Name;
            public readonly string[] InName;
            public readonly string[] OutName;
            public UInt32[] OutValue;

            public WmiMethodInfo(string name, string[] inname, string[] outname)
            {
                this.Name = name;
                this.InName = inname;
                this.OutName = outname;
                this.OutValue = (OutName == null) ? null : new UInt32[OutName.Length];
            }
        };

        public WirelessAgent()
        {
            this.WmiMethodList = new WmiMethodInfo[] { 
                                    new WmiMethodInfo("device_ctrl", new string[] {"device_id", "ctrl_param"}, null), 
                                    new WmiMethodInfo("device_status", new string[] { "device_id" }, new string[] { "ctrl_param" })
                                };
            this.Input1 = new UInt32[1];
            this.Input2 = new UInt32[2];

            try
            {
                this.ClassInstance = new ManagementObject(WMI_SCOPE, WMI_PATH, null);
                this.bWmiInit = true;
            }
            catch (ManagementException)
            {
                this.bWmiInit = false;
            }
        }

        private bool ExecMethod(UInt32 index, UInt32[] input)
        {
            // Fails when binding failed or the index is past the table.
            if (!this.bWmiInit || index >= this.WmiMethodList.Length)
            {
                return false;
            }

            WmiMethodInfo mi = this.WmiMethodList[index];
            try
            {
                ManagementBaseObject inParam = null;
                UInt32 i;

                // A method with no input names is invoked with null parameters.
                if (mi.InName != null)
                {
                    if (input == null || mi.InName.Length != input.Length)
                    {
                        return false;
                    }

                    // Builds the input object from the WMI method signature, then copies each
                    // value under its parameter name.
                    inParam = this.ClassInstance.GetMethodParameters(mi.Name);
                    for (i = 0; i < mi.InName.Length; i++)
                    {
                        inParam[mi.InName[i]] = input[i];
                    }
                }
                ManagementBaseObject outParam = this.ClassInstance.InvokeMethod(mi.Name, inParam, null);

                if (mi.OutName != null)
                {
                    for (i = 0; i < mi.OutName.Length; i++)
                    {
                        // The unboxing cast throws if the output is not a UInt32. The catch below
                        // turns that into false, and earlier slots may already hold new values.
                        mi.OutValue[i] = (UInt32)outParam[mi.OutName[i]];
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool SetDeviceStatus(UInt32 DeviceID, bool bOn)
        {
            this.Input2[0] = DeviceID;
            this.Input2[1] = (UInt32)(bOn ? DEVICE_ON : DEVICE_OFF);

            // Invokes device_ctrl. The public setters discard this result.
            return ExecMethod(0, this.Input2);
        }


        private bool GetDeviceStatus(UInt32 DeviceID, out bool bOn)
        {
            this.Input1[0] = DeviceID;

            bool ret = ExecMethod(1, this.Input1);
            if (ret)
            {
                // The device_status output is read from the descriptor, where ExecMethod just
                // stored it.
                UInt32 status = this.WmiMethodList[1].OutValue[0];
                if ((status & DEVICE_BIT_EXISTING) != 0)
                {
                    UInt32 onoff = status & DEVICE_MASK_ON_OFF;

                    // Any on/off value other than 0 or 1 falls through and is reported as a
                    // failure.
                    if (DEVICE_ON == onoff)
                    {
                        bOn = true;
                        return true;
                    }
                    else if (DEVICE_OFF == onoff)
                    {
                        bOn = false;
                        return true;
                    }
                }
            }

            // Failure of any kind also reports the device as off.
            bOn = false;
            return false;
        }


        /************************************************************************/
        /* 设置WiFi状态
            参数：
                bOn：
                    true： wifi 打开
                    false： wifi 关闭
         */
        /************************************************************************/
        public void SetWifiStatus(bool bOn)
        {
            // Any failure from the WMI call is dropped, so the caller gets no signal.
            SetDeviceStatus(DEVICE_ID_WIRELESSLAN, bOn);
        }

        /************************************************************************/
        /* 设置蓝牙状态
            参数：
                bOn：
                    true： 蓝牙 打开
                    false： 蓝牙 关闭
         */

        public void SetBluetoothStatus(bool bOn)
        {
            SetDeviceStatus(DEVICE_ID_BLUETOOTH, bOn);
        }

        public void Set3GStatus(bool enable)
        { 

        }

        public void SetGPSStatus(bool enable)
        {

        }

        /// <summary>
        /// Returns false both when Wi-Fi is off and when the query fails.
        /// </summary>
        public bool GetWifiStatus()
        {
            bool bOn;
            if (GetDeviceStatus(DEVICE_ID_WIRELESSLAN, out bOn))
            {
                return bOn;
            }

            return false;
        }

        /// <summary>
        /// Follows the same rule as GetWifiStatus: false means either off or unknown.
        /// </summary>
        public bool GetBluetoothStatus()
        {
            bool bOn;

            if (GetDeviceStatus(DEVICE_ID_BLUETOOTH, out bOn))
            {
                return bOn;
            }

            return false;
        }

        public bool Get3GStatus()
        {
            return false;
        }

        public bool GetGPSStatus()
        {
            return false;
        }
    }
}
