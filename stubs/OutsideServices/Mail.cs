// Stands in for the mail server: an SMTP listener on 127.0.0.1 one port above the HTTP stand-ins, which keeps every message it
// receives (sender, recipients, subject and text, base64 parts decoded); GET /mail/messages?to=<address> answers those sent to an address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OutsideServices
{
    public static class Mail
    {
        private static readonly List<Tuple<string, List<string>, string>> messages = new List<Tuple<string, List<string>, string>>();

        public static void Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        try { Converse(client.GetStream()); } catch (Exception ex) { Console.WriteLine(ex); }
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static void Converse(Stream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.UTF8);
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("220 127.0.0.1 mail stand-in");
            string from = "", line;
            List<string> to = new List<string>();
            while ((line = reader.ReadLine()) != null)
            {
                string verb = line.Split(' ')[0].ToUpper();
                // DATA is accepted here even with no MAIL or RCPT before it, where a real SMTP
                // server answers 503.
                if (verb == "DATA")
                {
                    writer.WriteLine("354 end with .");
                    StringBuilder data = new StringBuilder();
                    while ((line = reader.ReadLine()) != null && line != ".")
                    {
                        data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                    }
                    // Messages are kept in memory and never delivered or cleared, unlike a real
                    // server that relays them.
                    lock (messages) { messages.Add(Tuple.Create(from, to, Decode(data.ToString()))); }
                    to = new List<string>();
                    writer.WriteLine("250 kept");
                    continue;
                }
                if (verb == "MAIL") from = Address(line);
                if (verb == "RCPT") to.Add(Address(line));
                // Every other command, including AUTH and unknown verbs, gets 250 here. A real
                // SMTP server would answer AUTH with a 334 challenge and reject unknown commands
                // with 500.
                writer.WriteLine(verb == "QUIT" ? "221 bye" : "250 OK");
                if (verb == "QUIT") return;
            }
        }

        private static string Address(string line)
        {
            int start = line.IndexOf('<'), end = line.IndexOf('>');
            return start < 0 || end < start ? "" : line.Substring(start + 1, end - start - 1);
        }

        /// <summary>
        /// Headers kept as sent, except =?utf-8?B|Q?..?= words; a base64 body decoded.
        /// </summary>
        private static string Decode(string data)
        {
            int split = data.IndexOf("\r\n\r\n");
            string head = split < 0 ? data : data.Substring(0, split), body = split < 0 ? "" : data.Substring(split + 4);
            head = System.Text.RegularExpressions.Regex.Replace(head, @"=\?utf-8\?([BQ])\?([^?]*)\?=", m => Encoding.UTF8.GetString(m.Groups[1].Value.ToUpper() == "B"
                ? Convert.FromBase64String(m.Groups[2].Value)
                : System.Text.RegularExpressions.Regex.Split(m.Groups[2].Value.Replace('_', ' '), "(=[0-9A-F]{2})").Where(x => x != "")
                    .SelectMany(x => x.StartsWith("=") ? new[] { Convert.ToByte(x.Substring(1), 16) } : Encoding.ASCII.GetBytes(x)).ToArray()), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (head.IndexOf("Content-Transfer-Encoding: base64", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", "").Trim()));
            }
            return head + "\r\n\r\n" + body;
        }

        public static Tuple<int, object> Handle(HttpListenerRequest request, string path, string body)
        {
            string to = request.QueryString["to"] ?? "";
            lock (messages)
            {
                return Tuple.Create(200, (object)messages.Where(m => m.Item2.Contains(to)).Select(m => new { from = m.Item1, to = m.Item2, text = m.Item3 }).ToList());
            }
        }
    }
}
