/*
 * Runs the built relay as its own dotnet process, writes space-separated request lines to its
 * request pipe, and reads each reply from a pipe named after the request id. A loopback
 * TcpListener echoes each HTTP request back, so assertions can inspect exactly what the relay
 * sent. The relay's console output is gathered into a shared StringBuilder that WaitFor polls.
 * Serve must run before Start when a test needs the server. Dispose kills the process, stops the
 * listener and deletes the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RalvaRio.Tests
{
    // Runs the built program as its own process and plays the CyneRa 3D app's side of its pipes
    public class PipeTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own temp folder, which
        /// Start passes as HOME and XDG_DATA_HOME.
        /// </summary>
        readonly string dataFolder = Directory.CreateTempSubdirectory().FullName;
        readonly StringBuilder output = new StringBuilder();
        readonly TcpListener web = new TcpListener(IPAddress.Loopback, 0);
        Process program;
        NamedPipeClientStream requests;
        StreamWriter requestWriter;

        /// <summary>
        /// The path climbs one level out of the temp folder into a LocalLow folder; the tests
        /// expect the relay's log and config file there.
        /// </summary>
        string DataFile(string name) => Path.Combine(dataFolder, "..\\LocalLow\\CyneRa\\CyneRa 3D\\" + name);

        /// <summary>
        /// The lock is needed because the OutputDataReceived handler appends on another thread.
        /// </summary>
        string Output() { lock (output) { return output.ToString(); } }

        void Start()
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CyneRaWindowsWebPipe.dll"));
            info.Environment["HOME"] = info.Environment["XDG_DATA_HOME"] = dataFolder;
            program = Process.Start(info);
            // The handler is attached before BeginOutputReadLine, so no early line is lost.
            program.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            program.BeginOutputReadLine();
            requests = new NamedPipeClientStream("ME-WebPipe-Requests");
            // Waits up to 10 s for the relay to create the pipe, then throws TimeoutException.
            requests.Connect(10000);
            requestWriter = new StreamWriter(requests) { AutoFlush = true };
        }

        void Send(string line) => requestWriter.WriteLine(line);

        /// <summary>
        /// A TimeoutException here means no reply pipe appeared for that id, which
        /// SkipsAMalformedLine relies on.
        /// </summary>
        string Reply(string id, int timeout = 20000)
        {
            using var pipe = new NamedPipeClientStream("ME-WebPipe-" + id);
            pipe.Connect(timeout);
            return new StreamReader(pipe).ReadLine();
        }

        // The decoded body of an OK reply
        string Body(string id)
        {
            string[] reply = Reply(id).Split(' ');
            // A reply "1 OK <base64>" passes this check for id "1"; an Error reply fails it.
            Assert.Equal(id + " OK", reply[0] + " " + reply[1]);
            return Encoding.UTF8.GetString(Convert.FromBase64String(reply[2]));
        }

        static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        void WaitFor(string text)
        {
            // Polls every 100 ms, at most 100 times, so it gives up after about 10 s.
            for (int i = 0; i < 100 && !Output().Contains(text); i++) { Thread.Sleep(100); }
            Assert.Contains(text, Output());
        }

        // A web server that answers each request with the request it got; as a proxy it asks for credentials first
        string Serve()
        {
            web.Start();
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    using var client = web.AcceptTcpClient();
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string head = "", line;
                    // Header lines are kept with \n endings, which is why assertions look for
                    // "Name: value\n".
                    while ((line = reader.ReadLine()) != "") { head += line + "\n"; }
                    var length = Regex.Match(head, "Content-Length: (\\d+)");
                    // Without Content-Length, the body is read as empty.
                    var body = new char[length.Success ? int.Parse(length.Groups[1].Value) : 0];
                    reader.ReadBlock(body, 0, body.Length);
                    // An absolute URL in the request line means a proxy request; its first try,
                    // without credentials, gets a 407 Basic challenge, and only the retry is
                    // echoed.
                    bool askCredentials = head.StartsWith("GET http://") && !head.Contains("Proxy-Authorization");
                    // The echo is the head, a blank line, then the body, so a body "hello" ends
                    // the echo with "\n\nhello".
                    byte[] answer = Encoding.UTF8.GetBytes(head + "\n" + new string(body));
                    string status = askCredentials ? "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"" : "200 OK";
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n"));
                    stream.Write(answer);
                }
            }, TaskCreationOptions.LongRunning);
            // Port 0 lets the OS choose a free port; the URL uses the port actually bound.
            return "http://127.0.0.1:" + ((IPEndPoint)web.LocalEndpoint).Port;
        }

        [Fact]
        public void RelaysRequestsOfOneConnection()
        {
            string url = Serve();
            Start();
            // Headers are &-joined Name=value pairs with percent escapes, so a%20b%26c must arrive
            // as "a b&c".
            Send("1 " + url + "/post 20 Content-Type=text/plain&Accept=application/json&X-Custom=a%20b%26c " + Base64("hello") + " POST");
            // Empty headers and body fields leave three spaces in a row, keeping six fields.
            Send("2 " + url + "/delete 20   DELETE");
            // A timeout of -1 is still answered, but the relay is expected to log a bad-timeout
            // message.
            Send("3 " + url + "/late -1   GET");

            string post = Body("1");
            Assert.StartsWith("POST /post ", post);
            Assert.Contains("Content-Type: text/plain\n", post);
            Assert.Contains("Accept: application/json\n", post);
            Assert.Contains("X-Custom: a b&c\n", post);
            Assert.EndsWith("\n\nhello", post);
            Assert.StartsWith("DELETE /delete ", Body("2"));
            Assert.StartsWith("GET /late ", Body("3"));
            WaitFor("Got bad timeout value");
            Assert.Contains("[1] SendHttpRequest", File.ReadAllText(DataFile("Webpipelog.txt")));
        }

        [Fact]
        public void ReportsAFailedRequest()
        {
            string closedUrl = Serve();
            // Stopping the listener leaves a URL with nothing listening, so the request fails.
            web.Stop();
            Start();
            Send("1 " + closedUrl + "/ 20   GET");
            Assert.StartsWith("1 Error System.Net.WebException", Reply("1"));
        }

        [Fact]
        public void SkipsAMalformedLine()
        {
            string url = Serve();
            Start();
            Send("1 " + url + "/ 20  GET");
            Send("3 " + url + "/ soon   GET");
            WaitFor("for line 3 ");
            Send("2 " + url + "/ 20   GET");
            Assert.StartsWith("GET / ", Body("2"));
            WaitFor("line doesn't match");
            Assert.Throws<TimeoutException>(() => Reply("1", 500));
        }

        [Theory]
        [InlineData("")]
        [InlineData("http://")]
        public void UsesTheProxyOfTheConfigFile(string scheme)
        {
            string proxy = Serve().Replace("http://", scheme);
            // The user name itself contains @, so the expected credentials show the split happens
            // at the last @.
            File.WriteAllLines(DataFile("Webpipeconfig.txt"), new[] { "// proxy for the tests", "me@corp.example@" + proxy, "secret" });
            Start();
            Send("1 http://far.example/page 20   GET");
            string request = Body("1");
            Assert.StartsWith("GET http://far.example/page ", request);
            Assert.Contains("Proxy-Authorization: Basic " + Base64("me@corp.example:secret") + "\n", request);
        }

        [Fact]
        public void StopsWhenTheHostDisconnects()
        {
            Start();
            // Closing the request pipe should make the relay read end of input once and report the
            // disconnect.
            requests.Dispose();
            WaitFor("We were disconnected");
            Assert.Single(Regex.Matches(Output(), "Line was null"));
        }

        public void Dispose()
        {
            requests?.Dispose();
            if (program != null && !program.HasExited) { program.Kill(); }
            program?.WaitForExit();
            web.Stop();
            Directory.Delete(dataFolder, true);
        }
    }
}
