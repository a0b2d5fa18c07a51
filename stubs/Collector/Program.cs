// Stand-in for the APM collector, which can't be had here: a small HTTP server on this machine
// that does the collector's work for the requests the agent service makes. It assigns instance
// ids (/arh/connect), keeps the configuration the agent sends (/arh/agent_config_update) or that a
// properties file holds, records every payload it receives (/arh/data, /arh/trace and the others)
// on standard output and in a file, and refuses every request that carries a license key:
// licence checks stay with the real collector.
//
// Usage: Collector.exe <port> <record file> [<configuration properties file>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Collector
{
    public class Program
    {
        private static readonly object Sync = new object();
        private static JObject configuration;
        private static DateTime configurationFileTime;

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string recordFile = args[1];
            string configurationFile = args.Length > 2 ? args[2] : null;

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            Console.WriteLine("Collector stand-in listening on port {0}", port);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    string answer = Handle(context.Request.Url, body, recordFile, configurationFile);
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Request failed: {0}", ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static string Handle(Uri url, string body, string recordFile, string configurationFile)
        {
            string operation = url.AbsolutePath.Substring(url.AbsolutePath.LastIndexOf('/') + 1);
            string record = string.Format("{0} {1} {2}", DateTime.Now.ToString("HH:mm:ss"), url.PathAndQuery, body);
            lock (Sync)
            {
                Console.WriteLine(record);
                File.AppendAllText(recordFile, record + Environment.NewLine);
            }

            if (url.Query.Contains("license.key") || body.Contains("\"license.key\""))
            {
                return "{\"data\": {\"response-code\": 701}}";
            }

            switch (operation)
            {
                case "connect":
                    return Connect(url, configurationFile);
                case "agent_config_update":
                    lock (Sync)
                    {
                        configuration = JObject.Parse(body);
                    }
                    return "{\"data\": {}}";
                default:
                    return "{\"data\": {}}";
            }
        }

        private static string Connect(Uri url, string configurationFile)
        {
            string instanceId = null;
            foreach (string pair in url.Query.TrimStart('?').Split('&'))
            {
                if (pair.StartsWith("instance_id="))
                {
                    instanceId = pair.Substring("instance_id=".Length);
                }
            }
            if (string.IsNullOrEmpty(instanceId))
            {
                instanceId = Guid.NewGuid().ToString("N");
            }

            JObject data = new JObject();
            data["instance-info"] = new JObject { { "instanceid", instanceId } };
            data["collector-info"] = new JObject { { "host", url.Host }, { "port", url.Port } };
            lock (Sync)
            {
                ReadConfigurationFile(configurationFile);
                if (configuration != null)
                {
                    data["custom_config_info"] = configuration;
                }
            }
            return new JObject { { "result", true }, { "data", data } }.ToString(Formatting.None);
        }

        /// <summary>
        /// Takes the properties file's values whenever the file has changed since it was last read;
        /// its modification time is the configuration's last.modified.time.
        /// </summary>
        private static void ReadConfigurationFile(string configurationFile)
        {
            if (configurationFile == null || !File.Exists(configurationFile)
                || File.GetLastWriteTimeUtc(configurationFile) == configurationFileTime)
            {
                return;
            }
            configurationFileTime = File.GetLastWriteTimeUtc(configurationFile);
            JObject values = new JObject();
            foreach (string line in File.ReadAllLines(configurationFile))
            {
                int index = line.IndexOf('=');
                if (!line.TrimStart().StartsWith("#") && index > 0)
                {
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
            values["last.modified.time"] = (long)(configurationFileTime - new DateTime(1970, 1, 1)).TotalMilliseconds;
            configuration = values;
        }
    }
}
