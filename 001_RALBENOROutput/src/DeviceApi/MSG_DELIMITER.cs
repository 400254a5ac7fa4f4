using RALBENOR.Utils;

namespace DeviceApi;
 
 /// <summary>Specifies the message delimiter.</summary>
 public enum MSG_DELIMITER : byte
 {
     /// <summary>Specifies nothing.</summary>
     NONE = 0x00,
     /// <summary>Specifies the value of the Start Of Message delimiter.</summary>
     SOM_VALUE = 0x7E,
     /// <summary>Specifies the value of the End Of Message delimiter.</summary>
     EOM_VALUE = 0xE7
 }
