/*
 * Adapts a delegate to the serializer interface, and each Create call runs the stored function
 * again, so its bytes are produced fresh every time.
 */
using System;

namespace RALBENOR.Output.OutputDevices.Serializers
{
    internal sealed class FuncSerializer : IMessageSerializer
    {
        private readonly Func<byte[]> function;

        public Func<byte[]> Function => function;

        public FuncSerializer(Func<byte[]> function)
        {
            this.function = function;
        }


        public byte[] Create()
        {
            return Function();
        }
    }
}
