// Runs the USB DMX widget stand-in on 127.0.0.1 until Enter is pressed.
// Usage: DmxUsbWidget [port] [serialNumber] [hardwareVersion] [firmwareVersion]
using DmxUsbWidget;

var port = args.Length > 0 ? int.Parse(args[0]) : 0;
var serial = args.Length > 1 ? uint.Parse(args[1]) : 1u;
var hardware = args.Length > 2 ? byte.Parse(args[2]) : (byte)1;
var firmware = args.Length > 3 ? ushort.Parse(args[3]) : (ushort)0x0144;
using var widget = new WidgetStandIn(serial, hardware, firmware);
widget.Start(port);
Console.WriteLine($"Widget stand-in listening on 127.0.0.1:{widget.Port} (FTD2XX_STANDIN=SERIAL@127.0.0.1:{widget.Port})");
widget.FrameReceived += (label, data) => Console.WriteLine($"label {label}, {data.Length} byte(s)");
Console.ReadLine();
