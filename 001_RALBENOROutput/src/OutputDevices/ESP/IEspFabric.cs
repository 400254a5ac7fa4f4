/*
 * Builds ESP protocol objects: poll packets, force-update packets for a given MAC and node type or
 * with no arguments, reply structs, a base OutputConfig and a reply cache. It also builds message
 * handlers, filters and config creators chosen by a reply-type byte. The handler's callback takes
 * an endpoint and a byte array, the same pair IEspConfigCreator.Create receives together with a
 * reply cache.
 */
using System;
using RALBENOR.Data;
using RALBENOR.Data.Logger;
using DORMEREL.Devices;
using DORMEREL.Devices.MessageHandlers;

namespace RALBENOR.Output.OutputDevices.ESP;

public interface IEspFabric {
  EspConstants.EspPollType GetEspPoll(byte pollType);
  EspConstants.EsFirmwareForceUpdatePacket GetEspFactoryReset(string macAddress, byte[] nodeType);
  EspConstants.EsFirmwareForceUpdatePacket GetEspFactoryReset();
  EspConstants.EspPollReplyType0 GetEspPollReplyType0();
  EspConstants.EspPollReplyType1 GetEspPollReplyType1();
  ISourceMessageHandler GetEspPollReplyMessageHandler(byte replyType, Action<IDeviceEndpointDescription, byte[]> handler);
  IEspConfigCreator GetEspConfigCreator(byte replyType);
  OutputConfig GetOutputConfigBase();

  DORMEREL.Devices.MessageFilters.IMessageFilter GetEspPollReplyMessageFilter(byte replyType);
  DORMEREL.Devices.MessageFilters.IMessageFilter GetEspPollReplyMessageFilter(byte replyType, IRalbenorLogger logger);
  IEspReplyCache GetEspReplyCache();
}
