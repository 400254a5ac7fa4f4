/*
 * Supplies default footswitch settings and writes them with a BinaryWriter as one fixed sequence
 * of timing and action fields.
 */
namespace RALBENOR.Data.Services.ShowPackage;

/// <summary>
/// Writes footswitch settings sub-block content.
/// </summary>
public static class FootswitchEncoder
{
   /// <summary>
   /// Each read builds a new instance: 250 ms double-click window, 500 ms hold threshold, and every
   /// action 0.
   /// </summary>
   public static FootswitchSettings Default => new()
   {
      DoubleClickWindowMs = 250,
      ClickAndHoldThresholdMs = 500,
      SwitchASingleClickAction = 0,
      SwitchADoubleClickAction = 0,
      SwitchAClickAndHoldAction = 0,
      SwitchBSingleClickAction = 0,
      SwitchBDoubleClickAction = 0,
      SwitchBClickAndHoldAction = 0
   };

   public static void Write(System.IO.BinaryWriter bw, FootswitchSettings s)
   {
      // A reader must take these eight fields back in this same order; each write's byte width
      // follows the property's declared type.
      bw.Write(s.DoubleClickWindowMs);
      bw.Write(s.ClickAndHoldThresholdMs);
      bw.Write(s.SwitchASingleClickAction);
      bw.Write(s.SwitchADoubleClickAction);
      bw.Write(s.SwitchAClickAndHoldAction);
      bw.Write(s.SwitchBSingleClickAction);
      bw.Write(s.SwitchBDoubleClickAction);
      bw.Write(s.SwitchBClickAndHoldAction);
   }

}
