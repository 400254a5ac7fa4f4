/*
 * Holds a struct value and turns it into bytes through the shared DataSerializer instance each
 * time Create is called.
 */
using DORMEREL.Devices.Serialization;

namespace RALBENOR.Output.OutputDevices.Serializers
{
    public sealed class StructSerializer<T> : IMessageSerializer where T : struct
    {
        private readonly T data;
        public StructSerializer(T data)
        {
            this.data = data;
        }

        private T Data => data;

        public byte[] Create()
        {
            return DataSerializer.Instance.ToBytes(Data);
        }
    }
}
