using System;

namespace CyviLix
{
    /*************************/
    /* Global type-definitions */
    /*************************/
    class Types
    {
        
        /* Device configuration */
        public struct TDeviceInfo
        {
            /* Device-variables */
            public string sDeviceType;     /* Device type */
            public string sRevision;       /* Revision */
            public string sFwVersion;      /* Firmware version */
            public string sSerialNum;      /* Serial number */
            /// <summary>
            /// Filled from byte 1 of block 0: bit 7, bit 4, bits 3 and 2, bit 1 and bit 0, in field
            /// order. Each holds 0 or 1, except nOutUnit, which holds 0 to 3.
            /// </summary>
            public UInt16 nConfMode;       /* Lockable configuration modes */
            public UInt16 nTCMode;         /* TC/RJC function support */
            public UInt16 nOutUnit;        /* Unit of measurement capability */
            public UInt16 nLimitMode;      /* Deactivateable limit comparators */
            public UInt16 nChnCount;       /* Channel count */

            /* According device-manual page 22 */
            public string sDeviceTag;    /* User defined Device tag of the 2-channel Device */
            public string sDate;         /* User defined device info date code */
            public string sSignalTagChn1;/* User defined signal tag for channel 1 */
            public string sInfoChn1;     /* User defined channel related information channel 1 */
            public string sSignalTagChn2;/* User defined signal tag for channel 2 */
            public string sInfoChn2;     /* User defined channel related information channel 2 */

            /* According port-manual page 6 */
            /* Device identifier */
            public UInt16 nVendorID;     /* Register 1: Vendor ID */
            /// <summary>
            /// 0xF0, 0xF1 or 0xF2 according to the type code; 0 until a listed code is read.
            /// </summary>
            public UInt16 nFamilyID;     /* Register 2: Device family ID */
            public UInt16 nGroupID;      /* Register 3: Device group ID */
            /// <summary>
            /// Type code in byte 0 of block 0 plus one, so code 0 gives 1.
            /// </summary>
            public UInt16 nDeviceID;     /* Register 4: Device ID */
        }

    }
}
