// Stand-in for the host SDK's extension-device base class (Crestron Home is not available here).
// Properties and settings are kept in memory; the public members are the host's side: pass a
// setting, send a UI command, read the UI definition and the properties, hear Commit and changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    /// <summary>
    /// Commit here only raises Committed, which the example and the tests use to read Properties;
    /// the host's Commit sends the changed property values to its user interface.
    /// </summary>
    public abstract class AExtensionDevice : IDisposable
    {
        private readonly Dictionary<string, Func<object>> properties = new Dictionary<string, Func<object>>();
        private readonly Dictionary<string, object> settings = new Dictionary<string, object>();

        protected AExtensionDevice()
        {
            // The host hands the driver the driver definition embedded in its assembly.
            Assembly assembly = GetType().Assembly;
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".json"));
            if (name != null)
                using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(name))) DriverData = reader.ReadToEnd();
        }

        public event Action Committed;
        public event Action UiDefinitionChanged;
        public string DriverData { get; private set; }
        public IDictionary<string, object> Properties { get { return properties.ToDictionary(p => p.Key, p => p.Value()); } }
        protected byte Id { get; set; }
        protected bool Connected { get; set; }
        protected ISerialTransport ConnectionTransport { get; set; }
        protected ABaseDriverProtocol DeviceProtocol { get; set; }

        public void SetUserAttribute(string attributeId, string value) { DeviceProtocol.SetUserAttribute(attributeId, value); }
        public void SetUserAttribute(string attributeId, bool value) { DeviceProtocol.SetUserAttribute(attributeId, value); }
        public IOperationResult SendCommand(string command) { return DoCommand(command, null); }
        public string ReadUiDefinition(string uiFolderPath) { return GetUiDefinition(uiFolderPath); }

        public virtual void Connect() { }
        public virtual void Disconnect() { }
        public virtual void Dispose() { }

        protected PropertyValue<T> CreateProperty<T>(PropertyDefinition definition)
        {
            PropertyValue<T> property = new PropertyValue<T>();
            properties[definition.Key] = () => property.Value;
            return property;
        }

        protected void Commit() { Committed?.Invoke(); }
        protected void RaiseUiDefinitionChangedEvent() { UiDefinitionChanged?.Invoke(); }
        protected virtual string GetUiDefinition(string uiFolderPath) { return File.ReadAllText(Path.Combine(uiFolderPath, "UiDefinition.xml")); }
        protected abstract IOperationResult DoCommand(string command, string[] parameters);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string propertyKey, T value);
        protected abstract IOperationResult SetDriverPropertyValue<T>(string objectId, string propertyKey, T value);

        protected void SaveSetting(string key, object value) { lock (settings) settings[key] = value; }
        protected object GetSetting(string key) { lock (settings) return settings.TryGetValue(key, out object value) ? value : null; }
    }
}
