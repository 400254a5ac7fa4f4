using RALBENOR.Utils;

namespace DeviceApi;
 
 /// <summary>Specifies DMX repeat rate.</summary>
 public enum DMX_REPEAT_RATE : byte
 {
     /// <summary>Specifies the minimum DMX output repeat rate.</summary>
     MIN_DMX_OUTPUT_REPEAT_RATE = 0x00,
     /// <summary>Specifies the default DMX output repeat rate.</summary>
     DEFAULT_DMX_OUTPUT_REPEAT_RATE = 0x28,
     /// <summary>Specifies the maximum DMX output repeat rate.</summary>
     MAX_DMX_OUTPUT_REPEAT_RATE = 0x2C,
     /// <summary>Specifies the fastest DMX output repeat rate.</summary>
     FAST_DMX_OUTPUT_REPEAT_RATE = 0xFF
 }
