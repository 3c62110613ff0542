// Stand-in for the host SDK's common driver types (Crestron Home is not available here): only the
// members the driver uses, plain.
using System;

namespace Crestron.RAD.Common.Attributes.Programming
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ProgrammableOperationAttribute : Attribute
    {
        public ProgrammableOperationAttribute(string name) { }
    }
}

namespace Crestron.RAD.Common.Enums
{
    public enum DevicePropertyType { String, Boolean }
    public enum OperationResultCode { Success, Error }
}

namespace Crestron.RAD.Common.Interfaces
{
    using Crestron.RAD.Common.Enums;

    public interface ICloudConnected { void Initialize(); }
    public interface ISerial { }
    public interface IOperationResult { OperationResultCode Code { get; } }

    public sealed class OperationResult : IOperationResult
    {
        public OperationResult(OperationResultCode code) { Code = code; }
        public OperationResultCode Code { get; private set; }
    }
}

namespace Crestron.RAD.Common.Interfaces.ExtensionDevice
{
    using Crestron.RAD.Common.Enums;

    public sealed class PropertyValue<T> { public T Value { get; set; } }

    public sealed class PropertyDefinition
    {
        // The stand-in host lists properties by key only.
        public PropertyDefinition(string key, string name, DevicePropertyType type) { Key = key; }
        public string Key { get; private set; }
    }
}

namespace Crestron.RAD.Common.Transports
{
    public interface ISerialTransport { }

    public abstract class ATransportDriver : ISerialTransport
    {
        public abstract void SendMethod(string message, object[] parameters);
        public abstract void Start();
        public abstract void Stop();
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    using Crestron.RAD.Common.Transports;

    public sealed class ValidatedRxData { }

    public abstract class ABaseDriverProtocol
    {
        // The stand-in host talks to the driver only through user attributes, so the transport,
        // id and driver data are not kept.
        protected ABaseDriverProtocol(ISerialTransport transport, byte id) { }
        public void Initialize(object driverData) { }
        public virtual void SetUserAttribute(string attributeId, string attributeValue) { }
        public virtual void SetUserAttribute(string attributeId, bool attributeValue) { }
        protected abstract void ConnectionChangedEvent(bool connection);
        protected abstract void ChooseDeconstructMethod(ValidatedRxData validatedData);
    }
}
