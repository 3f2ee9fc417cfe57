using System;
using System.IO;
using ProtoBuf.Meta;

namespace Unicorn.Gateway.CompiledProtocol
{
    /// <summary>
    /// Reads and writes the gateway's DTOs, commands and events as protocol buffers (profile.dat
    /// and the application/x-protobuf bodies), using their [ProtoContract] markings.
    /// </summary>
    public class GatewayProtocolSerializer
    {
        static readonly RuntimeTypeModel _model = CreateModel();

        static RuntimeTypeModel CreateModel()
        {
            // Times are kept as UTC or local, as they were written.
            RuntimeTypeModel model = RuntimeTypeModel.Create();
            model.IncludeDateTimeKind = true;
            return model;
        }

        public void Serialize(Stream dest, object value)
        {
            _model.Serialize(dest, value);
        }

        /// <summary>
        /// Reads a value of the given type, merged into value when one is passed.
        /// </summary>
        public object Deserialize(Stream source, object value, Type type)
        {
            return _model.Deserialize(source, value, type);
        }
    }
}
