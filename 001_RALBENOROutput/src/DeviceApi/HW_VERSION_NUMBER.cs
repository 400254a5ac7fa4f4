using RALBENOR.Utils;

namespace DeviceApi;
 
 /// <summary>Specifies hardware version number.</summary>
 public enum HW_VERSION_NUMBER : ushort
 {
     /// <summary>Specifies none.</summary>
     NONE = 0x0000,
     /// <summary>Specifies the current RALBENOR MK1 hardware version number.</summary>
     RALBENOR_MK1_HW_VERSION_NUM = 0x0040
 }
