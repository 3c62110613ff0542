// The host's part, since no registry serves the host: creates the driver and joins it as the host
// does, prints what it shows, and passes it the settings and UI commands read from standard input.
// Name=Value sets a user attribute that the driver definition declares; any other line is a command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExtensionDevice_SOLVADOR_Curtain;
using Newtonsoft.Json.Linq;

CurtainDriver driver = new CurtainDriver();
string uiFolder = Path.Combine(AppContext.BaseDirectory, "UiDefinitions");
Dictionary<string, object> shown = new Dictionary<string, object>();
driver.Committed += () =>
{
    lock (shown)
        foreach (KeyValuePair<string, object> property in driver.Properties)
            if (!shown.TryGetValue(property.Key, out object old) || !Equals(old, property.Value))
            {
                shown[property.Key] = property.Value;
                Console.WriteLine(property.Key + ": " + property.Value);
            }
};
driver.UiDefinitionChanged += () => Console.WriteLine(driver.ReadUiDefinition(uiFolder));
driver.Initialize();
Console.WriteLine(driver.ReadUiDefinition(uiFolder));
driver.Connect();

JArray attributes = (JArray)JObject.Parse(driver.DriverData)["UserAttributes"];
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    int equals = line.IndexOf('=');
    if (equals > 0)
    {
        string name = line.Substring(0, equals), value = line.Substring(equals + 1);
        JToken attribute = attributes.FirstOrDefault(a => (string)a["Id"] == name);
        if (attribute == null) Console.WriteLine(name + " is not a user attribute: ignored");
        else if ((string)attribute["Type"] != "Boolean") driver.SetUserAttribute(name, value);
        else if (bool.TryParse(value, out bool flag)) driver.SetUserAttribute(name, flag);
        else Console.WriteLine(name + " takes true or false: ignored");
    }
    else if (line.Length > 0) Console.WriteLine(line + ": " + driver.SendCommand(line).Code);
}
driver.Disconnect();
driver.Dispose();
