/*
 * Callback signature for data-received notifications, used by the IOutputDevice.DataReceived
 * event.
 */
namespace RALBENOR.Output.OutputDevices;
public delegate void DataReceivedHandler(DataReceivedEventArgs dataReceivedEventArgs);
