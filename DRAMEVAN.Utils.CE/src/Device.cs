using System;
using System.Text;
using System.Runtime.InteropServices;

namespace DRAMEVAN.Utils.CE.Misc
{
    public static class Device
    {
        #region SMS
        /// <summary>
        /// Specifies the address types defined in RIL.H.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The first four categories are defined in ETSI GSM 04.08 Section 10.5.4.7.
        /// The fifth category is defined in ETSI GSM 03.40 Section 9.1.2 and ETSI GSM 04.08 Section 10.5.4.7.
        /// </para>
        /// <para>
        /// Note specific address types, such as E.164 and IPv6, are determined from one or more of these categories.
        /// </para>
        /// </remarks>
        public enum AddressType
        {
            /// <summary>
            /// Unknown address type.
            /// </summary>
            Unknown = 0x00000000,
            /// <summary>
            /// International address (E.164). 
            /// The number contains the appropriate international prefix in addition to the country code. 
            /// For numbers from all countries, this is the '+' character.
            /// </summary>
            International = 0x00000001,
            /// <summary>
            /// National address (E.164).
            /// This number does not contain the appropriate prefix, and has the country code omitted.
            /// This number type is valid only with the following country codes:
            /// 7, 20, 27, 30, 33, 34, 39, 4 (39 only), 41, 44, 49-52, 54-58, 60-69, 7 (65 and 66), and 81 to 86.
            /// </summary>
            National = 0x00000002,
            /// <summary>
            /// Network-specific numbers, for addressing services within the network, such as special voice mail numbers. 
            /// </summary>
            NetworkSpecific = 0x00000003,
            /// <summary>
            /// Subscriber number. 
            /// The number contains the area codes and exchange prefix that select an adjacent PBX extension. 
            /// For example, the +31202683333 (0x91, 3102683333) subscriber number is reached within a PBX as 2683333. 
            /// </summary>
            Subscriber = 0x00000004,
            /// <summary> 
            /// Alphanumeric display. 
            /// This type is intended for use by a service provider only and is not valid for MO messages. 
            /// </summary>
            Alphanumeric = 0x00000005,
            /// <summary>
            /// Abbreviated number as defined in ETSI GSM 03.40. 
            /// </summary>
            Abbreviated = 0x00000006,
        };

        /// <summary>
        /// Specifies the phone number returned by the Microsoft® Windows® Mobile device driver interface for short message service (SMS).
        /// </summary>
        /// <seealso cref="SmsGetPhoneNumber"/>
        public struct PhoneAddress
        {
            /// <summary>
            /// Specifies the address type as returned by the SIM card for the default SMS service.
            /// </summary>
            public AddressType AddressType;
            /// <summary>
            /// A string that represents the telephone number returned by the SIM card for the default SMS service.
            /// </summary>
            public string Address;
        };

        /// <summary>
        /// Returns an HRESULT; zero means success.
        /// </summary>
        [DllImport("sms.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SmsGetPhoneNumber(IntPtr psmsaAddress);

        public static PhoneAddress SIMPhoneNumber()
        {
            PhoneAddress psmsa = new PhoneAddress();

            // 516 bytes: 4 for the address type field, then 512 bytes (256 UTF-16 characters) for
            // the address text.
            byte[] buffer = new byte[516];

            // Needs compiling with unsafe code allowed. The fixed block pins the buffer so it
            // cannot move while native code writes to it.
            unsafe
            {
                fixed (byte* pBuffer = buffer)
                {
                    IntPtr hr;
                    // Any non-zero result throws, so callers must expect an exception on devices
                    // without a SIM or SMS support.
                    if ((hr = SmsGetPhoneNumber((IntPtr)pBuffer)) != IntPtr.Zero)
                        throw new Exception("Could not get phone number from SIM");

                    byte* fix = pBuffer;
                    psmsa.AddressType = (AddressType)Marshal.ReadInt32((IntPtr)fix);
                    // The address text starts right after the type field.
                    // An enum has no marshaled size on the desktop framework; its own size is used.
                    fix += sizeof(AddressType);

                    // Reads up to the first null character.
                    psmsa.Address = Marshal.PtrToStringUni((IntPtr)fix);
                }
            }

            return psmsa;
        }

        #endregion

        #region Device ID

        [DllImport("coredll.dll")]
        private static extern int GetDeviceUniqueID(
            [In, Out] byte[] appdata,
            int cbApplicationData,
            int dwDeviceIDVersion,
            [In, Out] byte[] deviceIDOutput,
            out uint pcbDeviceIDOutput);

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so the 20-byte result gives 40 characters.
        /// The same application name gives the same ID on one device.
        /// </summary>
        public static string DeviceID(string ApplicationName)
        {
            byte[] hashedBytes = GetDeviceID(ApplicationName);

            StringBuilder strbuild = new StringBuilder();
            for (int loop = 0; loop < hashedBytes.Length; loop++)
                strbuild.Append(String.Format("{0:x2}", hashedBytes[loop]));
            return strbuild.ToString();
        }

        private static byte[] GetDeviceID(string AppString)
        {
            // The cast keeps only the low 8 bits of each character, so names that differ only
            // above 0xFF give the same input.
            byte[] bindata = new byte[AppString.Length];
            for (int loop = 0; loop < AppString.Length; loop++)
                bindata[loop] = (byte)AppString[loop];
            int sizein = bindata.Length;
            byte[] bout = new byte[20];
            uint sizeout = 20;
            // Asks for a 20-byte identifier, version 1.
            GetDeviceUniqueID(bindata, sizein, 1, bout, out sizeout);
            return bout;
        }
        #endregion
    }
}
