// Stand-in for the video server, which can't be had here. It answers the program's requests from
// a media folder on this machine: the supported sites, what a page address holds, and the files.
//
//   mono VideoService.exe PORT MEDIA_FOLDER [BYTES_PER_SECOND [DOMAIN,DOMAIN,...]]
//
// MEDIA_FOLDER/<id>/info.json holds a video's Title and Duration, thumb.jpg its picture, and each
// media file is named <quality>.<ext> (ready to play), <quality>.video.<ext> (video without sound)
// or <quality>.audio.<ext> (sound only). BYTES_PER_SECOND above 0 slows the serving of files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VideoService
{
    public class VideoServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly String _mediaFolder;
        private readonly Int64 _bytesPerSecond;
        private readonly String[] _domains;

        public VideoServer(Int32 port, String mediaFolder, Int64 bytesPerSecond, String[] domains)
        {
            _mediaFolder = Path.GetFullPath(mediaFolder);
            _bytesPerSecond = bytesPerSecond;
            _domains = domains;
            _listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
        }

        public static void Main(String[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: VideoService.exe PORT MEDIA_FOLDER [BYTES_PER_SECOND [DOMAIN,DOMAIN,...]]");
                Environment.Exit(2);
            }

            String[] domains = (args.Length > 3) ? args[3].Split(',') : new[] { "youtube.com", "youtu.be", "vimeo.com" };
            VideoServer server = new VideoServer(Int32.Parse(args[0]), args[1], (args.Length > 2) ? Int64.Parse(args[2]) : 0, domains);

            server.Start();
            Console.WriteLine("Serving {0} at http://127.0.0.1:{1}/", args[1], args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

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

            Handle(context);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;

            try
            {
                String path = context.Request.Url.AbsolutePath.TrimStart('/');
                String baseUrl = context.Request.Url.GetLeftPart(UriPartial.Authority) + "/";

                if (path == "services")
                {
                    WriteJson(response, 200, _domains);
                }
                else if (path == "info")
                {
                    Info(response, baseUrl, context.Request.QueryString["url"] ?? "");
                }
                else if (path.StartsWith("media/"))
                {
                    ServeFile(context, Path.Combine(_mediaFolder, Uri.UnescapeDataString(path.Substring(6))));
                }
                else
                {
                    WriteJson(response, 404, new { Error = "Нет такого адреса" });
                }
            }
            catch (Exception)
            {
                // The client went away (a paused download): nothing more to send.
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The video's id is the page address's "v" parameter, else its last path segment.
        /// </summary>
        private static String VideoId(String pageUrl)
        {
            Uri uri;

            if (!Uri.TryCreate(pageUrl.Contains("://") ? pageUrl : "http://" + pageUrl, UriKind.Absolute, out uri)) return "";

            String v = uri.Query.TrimStart('?').Split('&').Where(p => p.StartsWith("v=")).Select(p => p.Substring(2)).FirstOrDefault();

            return Uri.UnescapeDataString(v ?? uri.Segments.Last().Trim('/'));
        }

        private void Info(HttpListenerResponse response, String baseUrl, String pageUrl)
        {
            String id = VideoId(pageUrl);
            String folder = Path.Combine(_mediaFolder, id);
            String infoFile = Path.Combine(folder, "info.json");

            if ((id.Length == 0) || (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) || id.StartsWith(".") || !File.Exists(infoFile))
            {
                WriteJson(response, 404, new { Error = "Видео не найдено" });
                return;
            }

            JObject info = JObject.Parse(File.ReadAllText(infoFile));
            String mediaUrl = baseUrl + "media/" + Uri.EscapeDataString(id) + "/";
            List<Object> links = new List<Object>();

            foreach (String file in Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal))
            {
                String[] parts = file.Split('.');

                if ((file == "info.json") || (file == "thumb.jpg") || (parts.Length < 2)) continue;

                String kind = (parts.Length > 2) ? parts[parts.Length - 2] : "";

                links.Add(new
                {
                    Url = mediaUrl + Uri.EscapeDataString(file),
                    Format = parts[parts.Length - 1],
                    Quality = parts[0],
                    Size = (Int64?)null,
                    IsVideo = (kind == "video") ? 1 : 0,
                    IsAudio = (kind == "audio") ? 1 : 0
                });
            }

            WriteJson(response, 200, new
            {
                Info = new { Title = (String)info["Title"], Thumbnail = mediaUrl + "thumb.jpg", Duration = (Int64)info["Duration"] },
                Links = links
            });
        }

        /// <summary>
        /// HEAD gives the length; GET sends the file, or from byte N on for "Range: bytes=N-" (206),
        /// and 416 when N is at or past the end.
        /// </summary>
        private void ServeFile(HttpListenerContext context, String file)
        {
            HttpListenerResponse response = context.Response;

            if (!Path.GetFullPath(file).StartsWith(_mediaFolder + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                WriteJson(response, 404, new { Error = "Файл не найден" });
                return;
            }

            using (FileStream stream = File.OpenRead(file))
            {
                Int64 start = 0;
                String range = context.Request.Headers["Range"];

                if ((range != null) && range.StartsWith("bytes=") && range.EndsWith("-"))
                {
                    start = Int64.Parse(range.Substring(6, range.Length - 7));

                    if (start >= stream.Length)
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", "bytes */" + stream.Length);
                        return;
                    }

                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", String.Format("bytes {0}-{1}/{2}", start, stream.Length - 1, stream.Length));
                }

                response.ContentType = "application/octet-stream";
                response.ContentLength64 = stream.Length - start;

                if (context.Request.HttpMethod == "HEAD") return;

                stream.Seek(start, SeekOrigin.Begin);

                // With a rate set, a tenth of a second's worth of bytes goes out every 100 ms.
                Byte[] buffer = new Byte[(_bytesPerSecond > 0) ? Math.Max(1, _bytesPerSecond / 10) : 65536];
                Int32 read;

                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    response.OutputStream.Write(buffer, 0, read);

                    if (_bytesPerSecond > 0) Thread.Sleep(100);
                }
            }
        }

        private static void WriteJson(HttpListenerResponse response, Int32 status, Object value)
        {
            Byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));

            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
