// Stand-in for the EWS server of the building management system: answers the alarm list from a
// JSON file, re-read on every request, to clients with the right Basic credentials.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Servers
{
    /// <summary>
    /// HTTP listener on 127.0.0.1 serving /EcoStruxure/DataExchange/.
    /// </summary>
    public class EwsServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _alarmsFile;
        private readonly string _expectedAuthorization;

        public EwsServer(int port, string alarmsFile, string userName, string password)
        {
            _alarmsFile = alarmsFile;
            _expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/EcoStruxure/DataExchange/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    if (context.Request.Headers["Authorization"] != _expectedAuthorization)
                    {
                        response.StatusCode = 401;
                        response.AddHeader("WWW-Authenticate", "Basic realm=\"EWS\"");
                        continue;
                    }
                    try
                    {
                        // Every method and path under the prefix gets the same whole file,
                        // unfiltered, where the real service answers each request by what it asks.
                        byte[] body = File.ReadAllBytes(_alarmsFile);
                        response.ContentType = "application/json";
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    catch (IOException)
                    {
                        response.StatusCode = 500;
                    }
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
