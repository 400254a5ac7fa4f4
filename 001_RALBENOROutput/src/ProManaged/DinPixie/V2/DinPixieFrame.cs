namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>A frame after its checksum has been verified: the opcode, the sequence number, and the payload.</summary>
public readonly record struct DinPixieFrame(byte Opcode, ushort Seq, byte[] Payload);
