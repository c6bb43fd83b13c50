// Stand-in for the online music tag service and the cover archive (coverartarchive.org, reached
// through http_proxy). It answers both tiers alike from catalog.json beside it: every answer is
// found, filtered and scored from the request and the catalogue. The fingerprints of the clips
// that the catalogue names are taken with Debian's fpcalc when it starts.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class TagService : IDisposable
    {
        private static readonly Regex ServicePath = new Regex(@"/(free|full)/(release|tracks|artist/track|artist/release|fingerprint)/$");

        private readonly HttpListener listener = new HttpListener();
        private readonly TextWriter log;
        private readonly List<JObject> releases;
        private readonly List<JObject> tracks;
        private readonly Dictionary<string, string> fingerprints = new Dictionary<string, string>();

        /// <summary>
        /// Reads the catalogue and starts answering on http://*:port/. Each answered request is
        /// written to log as "METHOD URL STATUS".
        /// </summary>
        public TagService(int port, TextWriter log)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            JObject catalog = JObject.Parse(File.ReadAllText(Path.Combine(folder, "catalog.json")));
            releases = catalog["releases"].Children<JObject>().ToList();
            tracks = catalog["tracks"].Children<JObject>().ToList();
            this.log = log;
            foreach (string clip in tracks.Select(p => (string)p["audio"]).Where(p => p != null).Distinct())
            {
                fingerprints[clip] = Fingerprint(Path.Combine(folder, clip));
            }

            listener.Prefixes.Add(string.Format("http://*:{0}/", port));
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was closed.
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            HttpStatusCode status = HttpStatusCode.NotFound;
            JObject answer = null;
            try
            {
                Match match = ServicePath.Match(path);
                if (request.HttpMethod == "GET" && path.StartsWith("/release/"))
                {
                    answer = CoverArchive(path.Substring("/release/".Length));
                }
                else if (request.HttpMethod == "POST" && match.Success)
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        answer = Lookup(match.Groups[2].Value, HttpUtility.ParseQueryString(reader.ReadToEnd()));
                    }
                }
                if (answer != null)
                {
                    status = HttpStatusCode.OK;
                }
            }
            catch (Exception)
            {
                // A request without the parameters its lookup needs.
                status = HttpStatusCode.BadRequest;
            }

            context.Response.StatusCode = (int)status;
            if (answer != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            // Logged before the answer is closed, so the caller finds the line once it has the answer.
            log.WriteLine(string.Format("{0} {1} {2}", request.HttpMethod, request.RawUrl, (int)status));
            context.Response.Close();
        }

        /// <summary>
        /// Answers a tag service lookup, or null for an unknown release.
        /// </summary>
        private JObject Lookup(string lookup, NameValueCollection form)
        {
            string type = form["releaseType"];
            switch (lookup)
            {
                case "release":
                    JObject release = releases.Find(p => (string)p["_id"] == form["id"] || (string)p["gid"] == form["gid"]);
                    if (release == null)
                    {
                        return null;
                    }
                    return Data(new JObject(new JProperty("releases", Public(release)), new JProperty("tracks", Public(TracksOf(release)))));
                case "tracks":
                    return Data(Public(TracksIn(JArray.Parse(form["tracks"]).Select(p => (string)p).ToList())));
                case "artist/track":
                    string query = form["query"].ToLowerInvariant();
                    List<JObject> found = tracks.FindAll(p => query.Contains(((string)p["artistName"]).ToLowerInvariant()) && query.Contains(((string)p["name"]).ToLowerInvariant()));
                    return Data(new JObject(
                        new JProperty("tracks", new JArray(found.Select(p => new JObject(new JProperty("obj", Public(p)))))),
                        new JProperty("releases", Public(Holding(found, type)))));
                case "fingerprint":
                    List<JObject> heard = tracks.FindAll(p => p["audio"] != null && fingerprints[(string)p["audio"]] == form["fingerprint"]);
                    return new JObject(new JProperty("info", new JObject()), new JProperty("data", new JObject(
                        new JProperty("tracks", Public(heard)),
                        new JProperty("releases", Public(Holding(heard, type))))));
                default:
                    // artist/release
                    string name = form["query"].ToLowerInvariant();
                    JArray scored = new JArray();
                    foreach (JObject candidate in releases.Where(p => HasType(p, type)))
                    {
                        double score = Math.Max(Score(name, (string)candidate["name"]), Score(name, (string)candidate["artistName"]));
                        if (score > 0)
                        {
                            scored.Add(new JObject(new JProperty("obj", Public(candidate)), new JProperty("score", score)));
                        }
                    }
                    return Data(scored);
            }
        }

        /// <summary>
        /// The FINGERPRINT= value that fpcalc prints for the clip.
        /// </summary>
        private static string Fingerprint(string clip)
        {
            ProcessStartInfo info = new ProcessStartInfo("fpcalc", string.Format("\"{0}\"", clip));
            info.RedirectStandardOutput = true;
            // Keeps fpcalc's "Error decoding audio frame (End of file)" at the clip's end off the log.
            info.RedirectStandardError = true;
            info.UseShellExecute = false;
            using (Process process = Process.Start(info))
            {
                string line = process.StandardOutput.ReadToEnd().Split('\n').First(p => p.StartsWith("FINGERPRINT="));
                process.WaitForExit();
                return line.Substring("FINGERPRINT=".Length).Trim();
            }
        }

        /// <summary>
        /// The archive's listing of a release's images, or null when it has none.
        /// </summary>
        private JObject CoverArchive(string gid)
        {
            JObject release = releases.Find(p => (string)p["gid"] == gid);
            if (release == null || release["images"] == null)
            {
                return null;
            }
            return new JObject(new JProperty("images", release["images"]));
        }

        /// <summary>
        /// How much of the name the query covers, from 0 (no match) to 100 (all of it).
        /// </summary>
        private static double Score(string query, string name)
        {
            if (query.Length == 0 || name == null || !name.ToLowerInvariant().Contains(query))
            {
                return 0;
            }
            return 100.0 * query.Length / name.Length;
        }

        private static bool HasType(JObject release, string type)
        {
            return string.IsNullOrEmpty(type) || string.Equals((string)release["releaseType"], type, StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<JObject> TracksOf(JObject release)
        {
            return TracksIn(release["media"].Select(p => (string)p["tracklistId"]).ToList());
        }

        private IEnumerable<JObject> TracksIn(List<string> listIds)
        {
            return tracks.Where(p => listIds.Contains((string)p["trackListId"]));
        }

        /// <summary>
        /// The releases of the type, when one is given, whose media hold the tracks' lists.
        /// </summary>
        private IEnumerable<JObject> Holding(List<JObject> held, string type)
        {
            return releases.Where(p => HasType(p, type) && TracksOf(p).Any(held.Contains));
        }

        private static JObject Data(JToken data)
        {
            return new JObject(new JProperty("data", data));
        }

        /// <summary>
        /// A catalogue entry as the service sends it, without the stand-in's own keys.
        /// </summary>
        private static JObject Public(JObject entry)
        {
            JObject copy = (JObject)entry.DeepClone();
            copy.Remove("images");
            copy.Remove("audio");
            return copy;
        }

        private static JArray Public(IEnumerable<JObject> entries)
        {
            return new JArray(entries.Select(Public));
        }
    }
}
