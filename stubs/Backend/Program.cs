// Stand-in for the Belleto backend connector server and the IP relay at the door, which are outside
// this project. One HttpListener on http://127.0.0.1:<port>/ (port from the command line):
// - any POST that is not /relay is a connector request (<zaldetor configKey=".." request="..">); each
//   element found in it is answered in the same envelope from the data file (backend-data.xml:
//   start codes with their configurations, readers, partner and messages, cards and their members,
//   blocked cards, update files) and from the requests seen so far (check-in state per card);
// - /relay?...&channel=N&state=on|off is the relay as IpSwitch calls it; each command is logged;
// - /download/<name> serves an update file from the folder "updates" beside the data file.
// Usage: mono Backend.exe <port> [data file] [log file]; every request is logged to the log file
// (default backend.log beside the exe) and the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using PelbeLia;

namespace Backend
{
    public class Program
    {
        private static XElement data;
        private static string host;
        private static string updatePath;
        private static string logPath;
        private static int transaction;
        private static readonly ObjectToXmlSerializer serializer = new ObjectToXmlSerializer();
        private static readonly Dictionary<string, bool> checkedIn = new Dictionary<string, bool>();
        private static readonly Dictionary<string, string> relays = new Dictionary<string, string>();
        private static readonly object sync = new object();

        public static void Main(string[] args)
        {
            host = "http://127.0.0.1:" + int.Parse(args[0]);
            string dataPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend-data.xml");
            logPath = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend.log");
            updatePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataPath)), "updates");
            data = XElement.Parse(File.ReadAllText(dataPath).Replace("!host!", host));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(host + "/");
            listener.Start();
            Log("Backend-Stand-in läuft auf " + host);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                byte[] answer;
                lock (sync)
                {
                    if (path == "/relay")
                        answer = Relay(context.Request.QueryString["channel"], context.Request.QueryString["state"]);
                    else if (path.StartsWith("/download/"))
                        answer = Download(context, Uri.UnescapeDataString(path.Substring(10)));
                    else
                        answer = Connector(path, new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                }
                if (answer == null)
                    context.Response.StatusCode = 404;
                else
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
            }
            catch (Exception e)
            {
                Log("Fehler: " + e);
                context.Response.StatusCode = 500;
            }
            context.Response.Close();
        }

        private static byte[] Relay(string channel, string state)
        {
            relays[channel] = state;
            Log("relay channel " + channel + " " + state);
            XElement status = new XElement("relays", relays.Select(r => new XElement("relay", new XAttribute("channel", r.Key), r.Value)));
            return Encoding.UTF8.GetBytes(status.ToString());
        }

        private static byte[] Download(HttpListenerContext context, string name)
        {
            string file = Path.Combine(updatePath, Path.GetFileName(name));
            Log("download " + name);
            if (!File.Exists(file))
                return null;
            context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(file) + "\"");
            return File.ReadAllBytes(file);
        }

        private static byte[] Connector(string path, string body)
        {
            Zaldetor request = serializer.DeserializeZaldetor(body);
            if (request == null)
            {
                Log(path + " keine gültige Anfrage");
                return null;
            }
            Zaldetor response = new Zaldetor { Hash = request.Hash, Request = request.Request };
            XElement startCode = data.Elements("startcode").FirstOrDefault(s => s.Elements("config").Any(c => (string)c.Attribute("configKey") == request.Hash));
            string log = path + " configKey=" + request.Hash;

            if (request.Config != null)
            {
                string code = request.Config[0].For;
                XElement configs = data.Elements("startcode").FirstOrDefault(s => (string)s.Attribute("code") == code);
                response.Config = Read<Configuration>(configs, "config").ToArray();
                log += " config " + code + ": " + response.Config.Length;
            }
            if (request.ConnectionTest != null)
            {
                response.ConnectionTest = new ConnectionTest
                {
                    Result = startCode != null ? "success" : "failed",
                    Partner = Read<Partner>(startCode, "partner").FirstOrDefault()
                };
                response.ConnectionTest.Readers = new Readers { Reader = Read<Reader>(startCode, "reader") };
                log += " test " + response.ConnectionTest.Result;
            }
            if (request.Messages != null)
            {
                response.Messages = new Messages { SystemMessages = Read<Message>(startCode, "message") };
                log += " messages " + response.Messages.SystemMessages.Count;
            }
            if (request.Login != null)
            {
                response.Login = new Login { Status = startCode != null ? "granted" : "denied" };
                if (startCode != null)
                    response.Login.Identifier = Guid.NewGuid().ToString("N");
                log += " login " + response.Login.Status;
            }
            if (request.Authorize != null)
            {
                response.Authorize = Authorize(request.Authorize, request.Request);
                log += " authorize " + request.Authorize.CardId + " " + response.Authorize.State + " " + response.Authorize.Type;
            }
            if (request.Reclaim != null)
            {
                response.Reclaim = Reclaim(request.Reclaim.CardId);
                log += " reclaim " + request.Reclaim.CardId + " " + response.Reclaim.State;
            }
            if (request.Updates != null)
            {
                response.SetUpdate();
                foreach (XElement update in data.Elements("update").Where(u => File.Exists(Path.Combine(updatePath, (string)u.Attribute("name")))))
                {
                    response.Updates.Update.Add(new PelbeLia.Update
                    {
                        Module = (string)update.Attribute("module"),
                        Name = (string)update.Attribute("name"),
                        NewestVersion = (string)update.Attribute("version"),
                        Download = host + "/download/" + Uri.EscapeDataString((string)update.Attribute("name"))
                    });
                }
                log += " updates " + response.Updates.Update.Count;
            }
            Log(log);
            return Encoding.UTF8.GetBytes(serializer.SerializeZaldetor(response));
        }

        /// <summary>
        /// A known card is checked in, and out on its next visit (or as the request's type says, for
        /// separate check-in and check-out readers); a blocked card is denied, any other unknown.
        /// </summary>
        private static Authorize Authorize(Authorize asked, string timestamp)
        {
            XElement card = Card(asked.CardId);
            Authorize authorize = new Authorize { Mode = asked.Mode, CardId = asked.CardId, Timestamp = timestamp, TransactionId = (++transaction).ToString() };
            if (card == null)
            {
                authorize.State = "unknown";
                authorize.Message = "Karte unbekannt.";
                return authorize;
            }
            authorize.User = Member(card);
            authorize.Message = (string)card.Attribute("message");
            if ((string)card.Attribute("blocked") == "true")
            {
                authorize.State = "denied";
                return authorize;
            }
            checkedIn.TryGetValue(asked.CardId, out bool isIn);
            authorize.State = "granted";
            authorize.Type = asked.Type ?? (isIn ? "checkOut" : "checkIn");
            checkedIn[asked.CardId] = authorize.Type == "checkIn";
            return authorize;
        }

        /// <summary>
        /// A known card is deregistered (afterwards it is unknown), a blocked one is refused.
        /// </summary>
        private static Reclaim Reclaim(string cardId)
        {
            XElement card = Card(cardId);
            if (card == null)
                return new Reclaim { State = "unknown", CardId = cardId, Message = "Karte unbekannt." };
            Reclaim reclaim = new Reclaim { CardId = cardId, User = Member(card) };
            if ((string)card.Attribute("blocked") == "true")
            {
                reclaim.State = "error";
                reclaim.Message = (string)card.Attribute("message");
                return reclaim;
            }
            card.Remove();
            checkedIn.Remove(cardId);
            reclaim.State = "success";
            reclaim.Message = "Karte deregistriert.";
            return reclaim;
        }

        private static XElement Card(string cardId)
        {
            return data.Elements("card").FirstOrDefault(c => string.Equals((string)c.Attribute("uid"), cardId, StringComparison.OrdinalIgnoreCase));
        }

        private static User Member(XElement card)
        {
            return new User
            {
                Firstname = (string)card.Attribute("firstname"),
                Lastname = (string)card.Attribute("lastname"),
                Company = new Company { name = (string)card.Attribute("company") },
                Image = new Image { Renew = (string)card.Attribute("renew") ?? "false", Data = (string)card.Attribute("photo") }
            };
        }

        /// <summary>
        /// Reads the data file's elements of that name under parent with the message classes.
        /// </summary>
        private static List<T> Read<T>(XElement parent, string name)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T), new XmlRootAttribute(name));
            if (parent == null)
                return new List<T>();
            return parent.Elements(name).Select(e => (T)xmlSerializer.Deserialize(e.CreateReader())).ToList();
        }

        private static void Log(string line)
        {
            line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line;
            Console.WriteLine(line);
            File.AppendAllText(logPath, line + Environment.NewLine);
        }
    }
}
