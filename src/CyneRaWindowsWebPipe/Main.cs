/*
 * Runs a local bridge that performs HTTP requests on behalf of another process over Windows named
 * pipes. StartServer first reads an optional proxy setting from a text file and installs it as the
 * process-wide default proxy, then waits for one client on the pipe "ME-WebPipe-Requests". Each
 * line read from that pipe is handed to SendHttpWebRequest on its own thread. That thread performs
 * the request and answers on a separate pipe "ME-WebPipe-<id>" with either "<id> OK <base64 body>"
 * or "<id> Error <text>". The proxy fields are written only during startup, before any request
 * thread exists; the log writer is shared by all threads behind diskMutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Net.Security;
using System.IO.Pipes;
using System.IO;

namespace RalvaRio
{
    class Program
    {
        /// <summary>
        /// Stays null when the log file cannot be opened, and Log then writes to the console only.
        /// </summary>
        static StreamWriter logFile = null;
        /// <summary>
        /// Stays empty when the config file is missing or unreadable, which skips all proxy
        /// parsing.
        /// </summary>
        static string configString = "";
        /// <summary>
        /// Set to true only when a proxy host was parsed; request threads read it to choose proxy
        /// credentials and the proxy text they log.
        /// </summary>
        static bool useCustomProxy = false;
        static string proxyHost = "";
        static string proxyPort = "";
        static string proxyUsername = "";
        static string proxyPassword = "";
        /// <summary>
        /// Serializes log file writes coming from the concurrent request threads.
        /// </summary>
        static System.Threading.Mutex diskMutex = new Mutex();
        static void Main(string[] args)
        {
            // Blocks until the request pipe's client disconnects; ReadKey then keeps the console
            // open.
            StartServer();

            Console.ReadKey();
        }

        static void StartServer()
        {
            // Try and set up log file
            try
            {
                // The path climbs from LocalApplicationData to its LocalLow sibling; this
                // StreamWriter constructor overwrites any earlier log on each start.
                logFile = new StreamWriter(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..\\LocalLow\\CyneRa\\CyneRa 3D\\Webpipelog.txt"));
                // Flushes every line at once, so the log survives if the process is killed.
                logFile.AutoFlush = true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Can't write logfile: " + e.ToString());
                logFile = null;
            }

            // Load config file
            try
            {
                string configPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..\\LocalLow\\CyneRa\\CyneRa 3D\\Webpipeconfig.txt");
                if (System.IO.File.Exists(configPath))
                {
                    configString = System.IO.File.ReadAllText(configPath);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Can't read configfile: " + e.ToString());
            }

            // Apply config string to proxy settings
            if (configString.Length > 0)
            {
                // First check for the user proxy
                string[] lines = configString.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                // Counts only the non-comment lines that follow, not every line in the file.
                int lineCount = 0;
                string proxyLine =  "";

                foreach (var line in lines)
                {
                    // Lines starting with "//" are comments and are skipped.
                    if (line.StartsWith("//")) { continue; }

                    if (lineCount == 0)
                    {
                        // The first non-comment line holds the proxy spec; every later line
                        // overwrites proxyPassword, so the last one wins. Example: "//note",
                        // "me@proxy:8080", "pw" gives proxyLine "me@proxy:8080" and password "pw".
                        proxyLine = line;
                    }
                    else
                    {
                        proxyPassword = line;
                    }

                    lineCount++;
                }

                // Now lets split username password host:port
                string[] parts = proxyLine.Split(new[] { "@" }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 2)
                {// user name has an @ in it, dammit
                    proxyUsername = parts[0] + "@" + parts[1];
                    proxyHost = parts[2];
                }else if(parts.Length>1)
                {// no punny @ signs 
                    proxyUsername = parts[0];
                    proxyHost = parts[1];
                }
                else if (parts.Length > 0)
                {// no username and password specified - just a host
                    proxyHost = parts[0];
                }


                if (proxyHost != "")
                {
                    string[] hostParts = proxyHost.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                    if (hostParts.Length > 1)
                    {
                        proxyPort = hostParts[hostParts.Length - 1];
                        proxyHost = string.Join(":", hostParts, 0, hostParts.Length - 1);
                    }

                    string fullProxy = proxyHost + ":" + proxyPort;
                    Uri proxyUri = null;

                    if (fullProxy.StartsWith("http:")|| fullProxy.StartsWith("https:"))
                    {
                        proxyUri = new Uri(fullProxy);
                    }else
                    { 
                        proxyUri = new Uri("http://" + fullProxy);
                    }
                    
                    WebProxy webProxy = new WebProxy(proxyUri);

                    if (proxyUsername != "")
                    {
                        webProxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                    }
                    else
                    {
                        // Without a username, the proxy is authenticated with the process's own
                        // Windows credentials.
                        webProxy.Credentials = CredentialCache.DefaultCredentials;
                    }

                    // WebRequest.Create uses this default proxy for every request made later in
                    // this process.
                    WebRequest.DefaultWebProxy = webProxy;

                    useCustomProxy = true;

                    Log("User proxy specified - " + fullProxy + " with username " + proxyUsername);
                }

            }


            Log("StartServer");

            // Prepare the webrequest stuff
            ServicePointManager.DefaultConnectionLimit = 200;

            Log("Server task started ME-WebPipe");

            // Keep the pipe initialized and ready to receive messages at all times
            NamedPipeServerStream pipeRequestsServerStream = new NamedPipeServerStream("ME-WebPipe-Requests");

            pipeRequestsServerStream.WaitForConnection();
            Log("connected request pipe");

            StreamReader reader = new StreamReader(pipeRequestsServerStream);

            while (pipeRequestsServerStream.IsConnected)
            {
                string line = "";
                // ReadLine returns null when the client closes its end of the pipe.
                if ((line = reader.ReadLine()) != null)
                {
                    // line is declared inside the loop, so each thread captures its own request.
                    // The catch logs errors such as a bad int.Parse instead of letting them reach
                    // the thread unhandled.
                    Thread t = new Thread(() => { try { SendHttpWebRequest(line); } catch (Exception e) { Log("Catch Exception " + e.ToString() + " for line " + line); } });
                    t.Start();
                }
                else
                {
                    Log("Line was null");
                    break;
                }
            }

            Log("We were disconnected");

        }

        /// <summary>
        /// Console output is not locked, but file writes are serialized by diskMutex. Write errors
        /// are swallowed, so logging never throws into a request thread.
        /// </summary>
        static void Log(string s)
        {
            Console.WriteLine(s);

            diskMutex.WaitOne();
            if (logFile != null)
            {
                try
                {
                    logFile.WriteLine(s);
                }
                catch  {  }
            }
            diskMutex.ReleaseMutex();
        }

        /// <summary>
        /// Expects six space-separated fields: id, url, timeout seconds, header string, base64 body
        /// and method. Because the line is split on spaces, no field may contain one. A trailing
        /// space gives an empty method.
        /// </summary>
        public static void SendHttpWebRequest(string line)
        {
            string[] parts = line.Split(new char[] { ' ' });
            if (parts != null && parts.Length == 6)
            {
                string id = parts[0];

                string url = parts[1];

                string timeoutSecsStr = parts[2];
                int timeoutSecs = int.Parse(timeoutSecsStr);

                string headerString = parts[3];
                byte[] body = System.Convert.FromBase64String(parts[4]);
                string method = parts[5];

                using NamedPipeServerStream pipeServerStream = new NamedPipeServerStream("ME-WebPipe-" + id);

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);

                TimeSpan timeout = TimeSpan.FromSeconds(timeoutSecs);
                // A negative value keeps HttpWebRequest's default timeout. Example: "-1" gives
                // -1000 ms, which is logged and ignored; "0" is accepted as a zero timeout.
                if ((int)timeout.TotalMilliseconds >= 0)
                {
                    webRequest.Timeout = (int)timeout.TotalMilliseconds;
                }
                else
                {
                    Log("[" + id + "] ERROR: Got bad timeout value " + timeout.TotalMilliseconds + " from string \"" + timeoutSecsStr + "\". Using default.");
                }

                webRequest.UseDefaultCredentials = true;

                // Without a configured proxy, the system default proxy is given the current user's
                // network credentials.
                if (!useCustomProxy && WebRequest.DefaultWebProxy != null)
                {
                    WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }

                // The logged proxy is "none", "default", or the address the custom proxy resolves
                // for this URL.
                string usingProxy = WebRequest.DefaultWebProxy==null?"none":"default";
                if(useCustomProxy)
                {
                    usingProxy = WebRequest.DefaultWebProxy.GetProxy(new Uri(url)).ToString();
                }
                    
                // A header string of 100 characters or more is logged as its length only.
                Log("[" + id + "] SendHttpRequest with url " + url + " headerstr " + (headerString.Length < 100 ? headerString : "---" + headerString.Length + " bytes---")+", proxy: "+ usingProxy);

                // An empty method leaves HttpWebRequest's default GET.
                if (method != "")
                {
                    webRequest.Method = method;
                }

                // The header string has the form "Name=value&Name2=value2", and only the values
                // are URL-unescaped. Example: "Accept=application%2Fjson" sets Accept to
                // "application/json". Entries without exactly one "=" are skipped.
                string[] headerLines = headerString.Split(new char[] { '&' });
                if (headerLines != null && headerLines.Length > 0)
                {
                    foreach (var headerLine in headerLines)
                    {
                        string[] headerParts = headerLine.Split(new char[] { '=' });
                        if (headerParts != null && headerParts.Length == 2)
                        {
                            string headerValue = Uri.UnescapeDataString(headerParts[1]);

                            if (headerParts[0] == "Content-Type")
                            {//HttpWebRequest class exposes a "ContentType" property, but it does not allow setting it via the Headers object even using "Content-Type". Constants are not available.

                                webRequest.ContentType = headerValue;
                                // ContentLength is set here only when a Content-Type header
                                // arrives with a non-empty body.
                                if (body.Length > 0) { webRequest.ContentLength = body != null ? body.Length : 0; }
                            }
                            else if (headerParts[0] == "Accept")
                            {//HttpWebRequest class exposes an "Accept" property, but it does not allow setting it via the Headers object even using "Accept". Constants are not available.

                                webRequest.Accept = headerValue;
                            }
                            else
                            {
                                webRequest.Headers.Add(headerParts[0], headerValue);
                            }
                        }
                    }

                    if(body!=null&&body.Length>0)
                    {
                        try
                        {
                            // Opening the request stream connects to the server. A failure here is
                            // reported to the client, and the method returns without asking for a
                            // response.
                            System.IO.Stream stream = webRequest.GetRequestStream();
                            stream.Write(body, 0, body.Length);
                            stream.Close();
                        }
                        catch (Exception e)
                        {

                            Log("[" + id + "] Catch Exception " + e.ToString() + " at 132. Is connected? "+ pipeServerStream.IsConnected);
                            try
                            {
                                // Send the error to the pipe
                                pipeServerStream.WaitForConnection();
                                
                                 StreamWriter writer = new StreamWriter(pipeServerStream);
                                // Spaces become underscores, so the reply still reads as "<id>
                                // Error <text>" with three space-separated fields.
                                writer.WriteLine(id + " Error " + e.ToString().Replace(' ', '_'));
                                writer.Flush();
                            }
                            catch (Exception e2) {
                                Log("["+ id + "] Exception occurred reporting exception. " + e2.ToString());
                            }
                            return;
                        }
                    }
                    

                }

                try
                {
                    using WebResponse response = webRequest.GetResponse();

                    Stream dataStream = response.GetResponseStream();
                
                    // The whole response body is buffered in memory before anything is sent.
                    byte[] responseBytes = ReadFully(dataStream);
                    dataStream.Close();
                    response.Close();

                    Log("[" + id + "] Got response from web request - length: " + responseBytes.Length);

                    pipeServerStream.WaitForConnection();

                    StreamWriter writer = new StreamWriter(pipeServerStream);

                        // Base64 keeps binary bodies on one line with no spaces.
                        writer.WriteLine(id + " OK " + Convert.ToBase64String(responseBytes));
                    writer.Flush();

                    Log("[" + id + "] response pipe disconnected for id " + id);
                }
                catch (Exception e)
                {
                   

                    Log("[" + id + "] Catch Exception " + e.ToString() + " at 177. Is connected? " + pipeServerStream.IsConnected);
                    (e as WebException)?.Response?.Close();

                    try
                    {
                        // Send the error to the pipe
                        pipeServerStream.WaitForConnection();
                             StreamWriter writer = new StreamWriter(pipeServerStream);
                            writer.WriteLine(id + " Error " + e.ToString().Replace(' ', '_'));
                            writer.Flush();
                    }
                    catch (Exception e2) {
                        Log("[" + id + "] Exception occurred reporting exception. " + e2.ToString());
                    }
                }

            }
            else if(line!="")
            {
                // Empty lines are ignored silently; any other malformed line is logged and
                // dropped.
                Log("line doesn't match : " + line + " parts " + parts.Length + "\n");
            }
        }

        /// <summary>
        /// Copies the stream in 16 KB chunks until Read returns 0 (end of stream) and returns the
        /// collected bytes.
        /// </summary>
        public static byte[] ReadFully(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        void TestGetUserExample()
        {
            Dictionary<string, string> curr = new Dictionary<string, string>();
            curr.Add("Accept", "application/json");
            curr.Add("Content-Type", "application/x-www-form-urlencoded");

            string headerString = "";
            // Builds "Accept=application/json&Content-Type=application/x-www-form-urlencoded",
            // adding "&" only between entries. The values are not escaped.
            if (curr != null)
            {
                foreach (KeyValuePair<string, string> kvp in curr)
                {
                    if (headerString.Length != 0)
                    {
                        headerString += "&";
                    }

                    headerString += kvp.Key + "=" + kvp.Value;
                }
            }

            string theData = "method=GetUserInfo&UserUID=5370";
            // The form body is UTF-8 encoded and then base64-encoded so it fits in one field of
            // the request line.
            byte[] theBody = System.Text.Encoding.UTF8.GetBytes(theData);

            SendHttpWebRequest("1 http://api-staging.example/gateway.php?method=GetUserInfo 20 " + headerString + " " + System.Convert.ToBase64String(theBody));
        }
     
    }


}
