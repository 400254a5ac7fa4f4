/*
 * Message serializer whose Create runs the supplied delegate on each call and returns its array.
 */
using System;
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices.Serializers
{
    class FunctionSerializer : IMessageSerializer
    {
        public FunctionSerializer(Func<byte[]> func)
        {
            // Not null-checked; a null delegate fails only when Create is called.
            Func = func;
        }

        public Func<byte[]> Func { get; }

        public byte[] Create()
        {
            return Func.Invoke();
        }
    }
}
