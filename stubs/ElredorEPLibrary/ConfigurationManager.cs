// Stand-in for the maker's ElredorEPLibrary, which no registry serves: only the password lookup
// that the program calls, read from EPBatchFacility.xml (an element per login and cube).
using System;
using System.Xml.Linq;

namespace ElredorEPLibrary
{
    public class ConfigurationManager
    {
        private XDocument settings;

        private ConfigurationManager()
        {
        }

        public static ConfigurationManager Instance { get; } = new ConfigurationManager();

        public void Initialize(string configurationPath)
        {
            settings = XDocument.Load(configurationPath);
        }

        public string PasswordForKey(string login, string cubeName)
        {
            foreach (XElement entry in settings.Root.Elements("Password"))
            {
                if (((string)entry.Attribute("login") == login) && ((string)entry.Attribute("cube") == cubeName))
                {
                    return entry.Value;
                }
            }

            throw new InvalidOperationException(string.Format("No password for login '{0}' and cube '{1}'", login, cubeName));
        }
    }
}
