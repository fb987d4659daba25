// Stand-in for the CyneRa 3D app's side of the pipes, not the app itself: it reads request lines
// (id url timeoutSecs headers base64body method) from standard input, sends each on ME-WebPipe-Requests,
// prints the reply of each six-part line from ME-WebPipe-<id> and closes the request pipe at the end of its input.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace RalvaRio
{
    class CyneRa3DHost
    {
        static void Main(string[] args)
        {
            NamedPipeClientStream requests = new NamedPipeClientStream("ME-WebPipe-Requests");
            requests.Connect();
            StreamWriter writer = new StreamWriter(requests) { AutoFlush = true };

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                writer.WriteLine(line);

                string[] parts = line.Split(' ');
                if (parts.Length != 6) { continue; }

                using (NamedPipeClientStream replyPipe = new NamedPipeClientStream("ME-WebPipe-" + parts[0]))
                {
                    replyPipe.Connect();
                    string reply = new StreamReader(replyPipe).ReadLine();
                    string[] replyParts = reply.Split(' ');
                    if (replyParts[1] == "OK")
                    {
                        reply = replyParts[0] + " OK " + Encoding.UTF8.GetString(Convert.FromBase64String(replyParts[2]));
                    }
                    Console.WriteLine(reply);
                }
            }

            requests.Dispose();
        }
    }
}
