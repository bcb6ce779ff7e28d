// Stand-in for the Kiosk API, the server that commands the kiosks: only the token and watchdog
// resources that the Watchdog calls, served by HttpListener for the commands of one JSON file.
// Usage: KioskApi.exe PREFIX COMMANDS.json RECEIVED-FOLDER   (e.g. http://127.0.0.1:8088/api/)
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace KioskApi
{
    public enum CommandType { SendLogs, SendInfo }

    public enum CommandStatus { New, Executed, Failed }

    public class Command
    {
        public long Id { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public CommandType Type { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public CommandStatus Status { get; set; }
    }

    public class KioskApiServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly string _received;

        public List<Command> Commands { get; }

        public KioskApiServer(string prefix, List<Command> commands, string received)
        {
            _listener.Prefixes.Add(prefix);
            Commands = commands;
            _received = received;
            Directory.CreateDirectory(received);
        }

        public static void Main(string[] args)
        {
            var commands = JsonConvert.DeserializeObject<List<Command>>(File.ReadAllText(args[1]));
            new KioskApiServer(args[0], commands, args[2]).Start();
            Console.WriteLine($"Kiosk API stand-in listens on {args[0]}");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        public void Stop() => _listener.Close();

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return;
            }

            var status = 500;
            object reply = null;
            try
            {
                lock (Commands)
                    status = Handle(context.Request, out reply);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {status}");
            context.Response.StatusCode = status;
            if (reply != null)
            {
                var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            context.Response.Close();
        }

        private int Handle(HttpListenerRequest request, out object reply)
        {
            reply = null;
            var resource = request.Url.AbsolutePath.Split('/').Last();
            if (resource == "GetShortToken")
            {
                var token = Guid.NewGuid().ToString();
                _tokens.Add(token);
                reply = new { AccessToken = token };
                return 200;
            }

            if (!_tokens.Contains(request.Headers["City24Auth"] ?? ""))
                return 401;

            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            var waiting = Commands.Where(x => x.Status == CommandStatus.New).ToList();

            switch (resource)
            {
                case "GetWatchDogCommandsCountToExecute":
                    reply = new { Count = waiting.Count };
                    return 200;
                case "GetWatchDogCommandsToExecute":
                    reply = waiting;
                    return 200;
                case "GetWatchDogCommandToExecute":
                    reply = waiting.FirstOrDefault();
                    return 200;
                case "SetWatchDogCommandStatus":
                    var sent = JsonConvert.DeserializeObject<Command>(Encoding.UTF8.GetString(body.ToArray()));
                    var command = Commands.First(x => x.Id == sent.Id);
                    command.Status = sent.Status;
                    Console.WriteLine($"Command {command.Id} ({command.Type}): {command.Status}");
                    return 200;
                case "SaveWatchDogCommandLogs":
                    var file = MultipartFile(body.ToArray(), request.ContentType, out var fileName);
                    Save($"{request.QueryString["id"]}-{Path.GetFileName(fileName)}", file);
                    return 200;
                case "SendWatchDogInfo":
                    Save("info.json", JsonConvert.DeserializeObject<byte[]>(Encoding.UTF8.GetString(body.ToArray())));
                    return 200;
            }

            return 404;
        }

        private void Save(string name, byte[] gzipped)
        {
            var data = new MemoryStream();
            using (var gzip = new GZipStream(new MemoryStream(gzipped), CompressionMode.Decompress))
                gzip.CopyTo(data);

            File.WriteAllBytes(Path.Combine(_received, name), data.ToArray());
            Console.WriteLine($"Received {name}:{Environment.NewLine}{Encoding.UTF8.GetString(data.ToArray())}");
        }

        /// <summary>
        /// The first part of a multipart/form-data body that carries a file.
        /// </summary>
        private static byte[] MultipartFile(byte[] body, string contentType, out string fileName)
        {
            var latin1 = Encoding.GetEncoding(28591);
            var text = latin1.GetString(body);
            var boundary = "--" + contentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');

            foreach (var part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                var headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var nameStart = part.IndexOf("filename=\"", StringComparison.Ordinal);
                if (headerEnd < 0 || nameStart < 0 || nameStart > headerEnd)
                    continue;

                nameStart += "filename=\"".Length;
                fileName = part.Substring(nameStart, part.IndexOf('"', nameStart) - nameStart);
                var content = part.Substring(headerEnd + 4);
                return latin1.GetBytes(content.Substring(0, content.Length - 2));
            }

            throw new InvalidDataException("No file in the multipart body.");
        }
    }
}
