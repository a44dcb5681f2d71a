// The example host: it does the platform's part for one call and no more. It creates the plug-in
// by its type name, connects it with the request, calls the named entry point, prints the
// response XML and disconnects. The plug-in's log goes to standard error.
using System;
using System.Reflection;
using System.Xml;
using Obdalia.Int.Platform.BSPPlugin;

namespace PluginHost
{
    public static class Host
    {
        public const string PluginAssembly = "Obdalia.Int.Platform.BSPDynamics365BC";
        public const string PluginType = "Obdalia.Int.Platform.BSPDynamics365BC.BSPDynamics365BC";

        /// <summary>
        /// Runs one entry point (TestConnection, GetPartnerList, GetAddressList, GetItemList,
        /// GetTransactionList, ImportTransactions, ExportTransactions) on a new plug-in; returns its
        /// response, or null for TestConnection, which answers by not throwing.
        /// </summary>
        public static XmlNode Run(string sEntryPoint, XmlNode xmlRequest)
        {
            var plugin = (BSPBasePlugin)Activator.CreateInstance(Assembly.Load(PluginAssembly).GetType(PluginType, true), true);
            MethodInfo entryPoint = typeof(BSPBasePlugin).GetMethod(sEntryPoint);
            if (entryPoint == null || entryPoint.Name == nameof(BSPBasePlugin.Connect) || entryPoint.Name == nameof(BSPBasePlugin.Disconnect))
                throw new ArgumentException("Unknown entry point: " + sEntryPoint);
            plugin.Connect(xmlRequest);
            try
            {
                return (XmlNode)entryPoint.Invoke(plugin, entryPoint.GetParameters().Length == 0 ? new object[0] : new object[] { xmlRequest });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
            finally
            {
                plugin.Disconnect();
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono PluginHost.exe <EntryPoint> <request.xml>");
                return 2;
            }
            var request = new XmlDocument();
            request.Load(args[1]);
            try
            {
                XmlNode response = Run(args[0], request.DocumentElement);
                if (response == null)
                {
                    Console.WriteLine(args[0] + ": OK");
                    return 0;
                }
                var writer = new XmlTextWriter(Console.Out) { Formatting = Formatting.Indented };
                response.WriteTo(writer);
                writer.Flush();
                Console.WriteLine();
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(args[0] + " failed: " + ex.Message);
                return 1;
            }
        }
    }
}
