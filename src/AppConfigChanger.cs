/*
 * Points the running AppDomain at a new configuration file. It then clears ConfigurationManager's
 * cached static state through reflection, so the next configuration read initializes from the new
 * file instead of the one loaded at startup.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace ComPowerShellAdapterLib
{
    static class AppConfigChanger
    {
        public static void ChangeAppConfig(string newAppConfigFullPathName)
        {
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", newAppConfigFullPathName);
            ResetConfigMechanism();
        }

        static void ResetConfigMechanism()
        {
            BindingFlags privateStatic = BindingFlags.Static | BindingFlags.NonPublic;
            typeof(ConfigurationManager).GetField("s_initState", privateStatic).SetValue(null, 0);
            typeof(ConfigurationManager).GetField("s_configSystem", privateStatic).SetValue(null, null);

            // The path cache lives in a non-public type, so it is found by full name among the
            // assembly's types; if no type matches, only the two fields above are reset.
            Type[] configurationManagerTypes = typeof(ConfigurationManager).Assembly.GetTypes();
            foreach (Type type in configurationManagerTypes)
            {
                if (type.FullName == "System.Configuration.ClientConfigPaths")
                {
                    type.GetField("s_current", privateStatic).SetValue(null, null);                    
                }
            }
        }
    }
}
