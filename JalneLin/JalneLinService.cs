/*
 * Looks up release and track metadata from a remote tag service, fetches cover images, and
 * identifies audio files by acoustic fingerprint. Each lookup builds a form-encoded parameter
 * string and posts it through downloadJson to the endpoint chosen by the constructor. It keeps the
 * reply in LastResponse and hands the text to a ParseJson* method, which builds Release and Track
 * objects through ParseRelease and ParseTrack and links tracks to media by track list id. Cover
 * methods turn an ASIN or a coverartarchive.org release gid into image URIs and load them through
 * DownloadImage. DownloadCoverAsync runs the same cover lookup on a BackgroundWorker and reports
 * back through the two events. Recognition converts the file to WAV with an external ffmpeg,
 * fingerprints it with fpcalc, deletes the WAV, and posts the fingerprint and duration.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net.Cache;
using System.Windows.Media.Imaging;
using System.Text;
using System.ComponentModel;
using AlbeLix.Enums;
using System.Collections.Concurrent;
using System.Reflection;

namespace JalneLin
{
    /// <summary>
    /// Every public method blocks its caller on network or process I/O, except DownloadCoverAsync,
    /// which moves GetCover onto a background worker. The only instance state is the endpoint, the
    /// last reply text and the worker map.
    /// </summary>
    public class JalneLinService
    {
        // TAGSERVICE_URL, when set, replaces the service address, e.g. "http://127.0.0.1:8740/tagman/v3/".
        private readonly string BaseUrl = Environment.GetEnvironmentVariable("TAGSERVICE_URL") ?? "https://api.tagservice.example/tagman/v3/";
        /// <summary>
        /// The endpoint root is fixed by the constructor. Each request URL is formed as Url +
        /// "/&lt;resource&gt;/", so with the default base a free license posts releases to
        /// ".../tagman/v3/free/release/".
        /// </summary>
        private string Url;

        /// <summary>
        /// ParseRelease reads these names case-insensitively from "releaseType". The query methods
        /// send them back by ToString, so ReleaseType.EP travels as "releaseType=EP".
        /// </summary>
        public enum ReleaseType { Album, EP, Single, Broadcast, Other }
        /// <summary>
        /// Occurs when an asynchronous cover download has completed.
        /// </summary>
        public event ImageDownloadCompleted ImageDownloadCompleted;
        /// <summary>
        /// Occurs when an asynchronous cover download has failed.
        /// </summary>
        public event ImageDownloadFailed ImageDownloadFailed;

        /// <summary>
        /// This holds the text of the most recent successful metadata reply. The id, gid and name
        /// searches store it as received, while the track, artist-track and fingerprint searches
        /// store the JSON re-serialized by JObject.ToString. Cover and image methods never touch
        /// it.
        /// </summary>
        private string _lastResponse;
        public string LastResponse
        {
            get { return _lastResponse; }
        }

        /// <summary>
        /// This maps each running cover worker to its release, so the completion handler can say
        /// which release an image or error belongs to. An entry is added before the worker starts
        /// and removed when it completes.
        /// </summary>
        private ConcurrentDictionary<BackgroundWorker, Release> workerReleaseLink = new ConcurrentDictionary<BackgroundWorker, Release>();

        /// <summary>
        /// Any license other than FULL uses the "free" endpoint. Example: FULL gives BaseUrl +
        /// "full", and requests then go to ".../full/release/".
        /// </summary>
        public JalneLinService(LicenseTypeEnum license)
        {
            // The free endpoint is the default, and only FULL replaces it.
            Url = BaseUrl + "free";
            if (license == LicenseTypeEnum.FULL)
            {
                Url = BaseUrl + "full";
            }
        }

        /// <summary>
        /// The id goes into the body as-is, without URL encoding. An empty reply raises
        /// NullReferenceException before LastResponse is touched, and any JSON shape problem
        /// surfaces from ParseJsonAlbumIdRequest.
        /// </summary>
        public Release GetReleaseById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }

            string jsonString;
            string parameter = "";

            string url = string.Format("{0}/release/", Url);
            if (!string.IsNullOrEmpty(id))
                parameter = string.Format("id={0}", id);

            jsonString = downloadJson(url, parameter);

            if (string.IsNullOrEmpty(jsonString))
            {
                throw new NullReferenceException("Response string is null");
            }
            _lastResponse = jsonString;

            return ParseJsonAlbumIdRequest(jsonString);
        }

        /// <summary>
        /// This behaves like GetReleaseById, but the service is asked by "gid=" instead of "id=".
        /// </summary>
        public Release GetReleaseByGid(string gid)
        {
            if (string.IsNullOrEmpty(gid))
            {
                throw new ArgumentNullException("gid");
            }

            string jsonString;
            string parameter = "";

            string url = string.Format("{0}/release/", Url);
            parameter = string.Format("gid={0}", gid);

            jsonString = downloadJson(url, parameter);

            if (string.IsNullOrEmpty(jsonString))
            {
                throw new NullReferenceException("Response string is null");
            }
            _lastResponse = jsonString;

            return ParseJsonAlbumIdRequest(jsonString);
        }

        /// <summary>
        /// Makes one request for all media of the release and returns the tracks flat, without
        /// attaching them to media; LoadTracks does the attaching. With no media, or no medium
        /// carrying a track list id, it returns an empty list and makes no request.
        /// </summary>
        public List<Track> GetTracksForRelease(Release release)
        {
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }

            if (release.Media == null || release.Media.Count <= 0)
            {
                return new List<Track>();
            }

            string jsonString;

            string url = string.Format("{0}/tracks/", Url);
            List<string> values = new List<string>();
            // Empty ids are skipped and repeats are sent once, so two media sharing a track list
            // are fetched once.
            foreach (Medium medium in release.Media)
            {
                if (!string.IsNullOrEmpty(medium.TrackListId) && !values.Contains(medium.TrackListId))
                {
                    values.Add(medium.TrackListId);
                }
            }
            if (values.Count <= 0)
            {
                return new List<Track>();
            }
            string valuesText = "";
            // This builds a JSON array of quoted ids. For ids "a" and "b" the parameter becomes
            // tracks=["a","b"]; the ids are neither escaped nor URL-encoded.
            for (int i = 0; i < values.Count; i++)
            {
                if (i > 0)
                {
                    valuesText += ",";
                }
                valuesText += "\"" + values[i] + "\"";
            }
            string parameter = string.Format("tracks=[{0}]", valuesText);

            jsonString = downloadJson(url, parameter);

            if (string.IsNullOrEmpty(jsonString))
            {
                throw new NullReferenceException("Response string is null");
            }
            // Parsing before storing means LastResponse only changes when the reply is valid JSON.
            // It then holds the re-formatted text.
            JObject jsonObj = JObject.Parse(jsonString);
            _lastResponse = jsonObj.ToString();

            return ParseJsonAlbumTracksRequest(jsonString);
        }

        /// <summary>
        /// Fetches tracks exactly as GetTracksForRelease does, then appends each one to the medium
        /// with the same TrackListId. Tracks are appended rather than replacing what the media
        /// already hold.
        /// </summary>
        public void LoadTracks(Release release)
        {
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }

            if (release.Media == null || release.Media.Count <= 0)
            {
                return;
            }

            string jsonString;

            string url = string.Format("{0}/tracks/", Url);
            List<string> values = new List<string>();
            foreach (Medium medium in release.Media)
            {
                if (!string.IsNullOrEmpty(medium.TrackListId) && !values.Contains(medium.TrackListId))
                {
                    values.Add(medium.TrackListId);
                }
            }
            if (values.Count <= 0)
            {
                return;
            }
            string valuesText = "";
            for (int i = 0; i < values.Count; i++)
            {
                if (i > 0)
                {
                    valuesText += ",";
                }
                valuesText += "\"" + values[i] + "\"";
            }
            string parameter = string.Format("tracks=[{0}]", valuesText);

            jsonString = downloadJson(url, parameter);

            if (string.IsNullOrEmpty(jsonString))
            {
                throw new NullReferenceException("Response string is null");
            }
            JObject jsonObj = JObject.Parse(jsonString);
            _lastResponse = jsonObj.ToString();

            List<Track> tracks = ParseJsonAlbumTracksRequest(jsonString);
            if (tracks != null && tracks.Count > 0)
            {
                foreach (Track track in tracks)
                {
                    // A track whose id matches no medium is dropped. With media that share an id,
                    // only the first medium in list order receives the track.
                    Medium medium = release.Media.Find(p => p.TrackListId == track.TrackListId);
                    if (medium != null)
                    {
                        medium.Tracks.Add(track);
                    }
                }
            }

            // Every medium is marked loaded once the request succeeds, including media that got no
            // tracks.
            foreach (Medium medium in release.Media)
            {
                medium.Loaded = true;
            }
        }

        /// <summary>
        /// Gets albums by artist and track name.
        /// </summary>
        /// <param name="artist">The artist.</param>
        /// <param name="trackName">Name of the track.</param>
        /// <param name="type">The release type.</param>
        /// <returns>List of releases</returns>
        public List<Release> GetReleasesByArtistAndTrackname(string artist, string trackName, ReleaseType? type = null)
        {
            if (string.IsNullOrEmpty(artist))
            {
                throw new ArgumentNullException("artist");
            }
            if (string.IsNullOrEmpty(trackName))
            {
                throw new ArgumentNullException("trackName");
            }

            string url = string.Format("{0}/artist/track/", Url);
            // Artist and track are joined with a space, e.g. "Abba Waterloo", and form-encoded.
            string parameter = string.Format("query={0}", WebUtility.UrlEncode(artist + " " + trackName));
            // A release type adds a filter field, e.g. "query=Abba+Waterloo&releaseType=Single".
            if (type != null)
                parameter = string.Format("query={0}&releaseType={1}", WebUtility.UrlEncode(artist + " " + trackName), type.ToString());
            // The reply is not checked for emptiness here, so an empty reply fails inside
            // JObject.Parse instead of raising NullReferenceException as the id lookups do.
            string jsonString = downloadJson(url, parameter);

            JObject jsonObj = JObject.Parse(jsonString);
            _lastResponse = jsonObj.ToString();

            List<Release> parsedJson = ParseJsonArtistAndTracknameRequest(jsonString);

            if (parsedJson != null)
                return parsedJson;
            else
                return new List<Release>();
        }

        /// <summary>
        /// Gets the uri of the cover for the given asin.
        /// </summary>
        /// <param name="asin">The asin of the release.</param>
        /// <returns>The uri or null.</returns>
        public Uri GetCoverUri(string asin)
        {
            // The ASIN is inserted into the image path unescaped. The URI is only built here;
            // nothing is downloaded.
            if (!string.IsNullOrEmpty(asin))
            {
                return new Uri(string.Format("http://images.amazon.com/images/P/{0}.jpg", asin));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the uri of the small cover for the given asin.
        /// </summary>
        /// <param name="asin">The asin of the release.</param>
        /// <returns>The uri or null.</returns>
        public Uri GetSmallCoverUri(string asin)
        {
            if (!string.IsNullOrEmpty(asin))
            {
                // This differs from GetCoverUri only in the fixed file-name suffix appended to the
                // ASIN.
                return new Uri(string.Format("http://images.amazon.com/images/P/{0}.00._PE20_SCMZZZZZZZ_.jpg", asin));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the uris of the front images on coverartarchive.org.
        /// </summary>
        /// <param name="releaseGid">The gid of the release.</param>
        /// <returns>The image uris.</returns>
        public List<Uri> GetCoverArtArchiveUris(string releaseGid)
        {
            // The results mean different things: null for a missing gid, an empty list when the
            // archive answers 400 or 404 or lists no front image, and otherwise the front image
            // URIs in the archive's own order.
            if (string.IsNullOrEmpty(releaseGid))
            {
                return null;
            }

            List<Uri> uris = new List<Uri>();

            try
            {
                using (WebClient client = new WebClient())
                {
                    // This is a plain GET; unlike the metadata lookups it does not go through
                    // downloadJson.
                    string json = client.DownloadString(string.Format("http://coverartarchive.org/release/{0}", releaseGid));
                    JObject jsonObj = JObject.Parse(json);

                    JArray images = (JArray)jsonObj["images"];
                    foreach (JToken token in images)
                    {
                        JObject o = (JObject)token;
                        bool front = false;
                        // The "front" flag is read as text and parsed, so a JSON true arrives as
                        // "True" and passes. A missing or unparsable flag throws, is swallowed,
                        // and counts as not front.
                        try
                        {
                            front = bool.Parse((string)o["front"]);
                        }
                        catch (Exception)
                        {
                        }
                        if (front)
                        {
                            string image = (string)o["image"];
                            if (!string.IsNullOrEmpty(image))
                            {
                                Uri uri = new Uri(image);
                                uris.Add(uri);
                            }
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                // Only 400 and 404 replies are treated as "no cover art". Any other status, or a
                // failure with no HTTP response such as a DNS or connection error, is rethrown to
                // the caller.
                HttpWebResponse response = (HttpWebResponse)webEx.Response;
                if (response == null || (response.StatusCode != HttpStatusCode.BadRequest && response.StatusCode != HttpStatusCode.NotFound))
                {
                    throw;
                }
            }

            return uris;
        }

        /// <summary>
        /// Gets the uri of the first front image on coverartarchive.org.
        /// </summary>
        /// <param name="releaseGid">The gid of the release.</param>
        /// <returns>The image uri or null.</returns>
        public Uri GetCoverArtArchiveUri(string releaseGid)
        {
            // The first front image in archive order is chosen. A null list from an empty gid and
            // an empty list both give null.
            List<Uri> uris = GetCoverArtArchiveUris(releaseGid);
            if (uris != null && uris.Count > 0)
            {
                return uris[0];
            }
            return null;
        }

        /// <summary>
        /// Failures are not caught, so a WebException from DownloadImage reaches the caller. A 1×1
        /// image comes back as null.
        /// </summary>
        public BitmapImage GetAmazonCover(string asin)
        {
            if (!string.IsNullOrEmpty(asin))
            {
                Uri uri = GetCoverUri(asin);
                return DownloadImage(uri);
            }
            else
            {
                return null;
            }
        }

        public BitmapImage GetAmazonSmallCover(string asin)
        {
            if (!string.IsNullOrEmpty(asin))
            {
                Uri uri = GetSmallCoverUri(asin);
                return DownloadImage(uri);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the image from coverartarchive.org and returns it.
        /// </summary>
        /// <param name="release">The release.</param>
        /// <returns>The image.</returns>
        public BitmapImage GetCoverArtArchiveCover(Release release)
        {
            // This covers a null release and a release without gid the same way, by returning null
            // rather than throwing.
            if (release == null || string.IsNullOrEmpty(release.Gid))
            {
                return null;
            }

            return GetCoverArtArchiveCover(release.Gid);
        }

        /// <summary>
        /// Downloads the image on coverartarchive.org and returns it.
        /// </summary>
        /// <param name="releaseGid">The gid of the release.</param>
        /// <returns>The image.</returns>
        public BitmapImage GetCoverArtArchiveCover(string releaseGid)
        {
            if (string.IsNullOrEmpty(releaseGid))
            {
                return null;
            }

            List<Uri> uris = GetCoverArtArchiveUris(releaseGid);
            if (uris != null && uris.Count > 0)
            {
                // Front images are tried in order until one loads as a real image. An exception
                // from any download ends the loop and propagates, so later URIs are not tried.
                foreach (Uri uri in uris)
                {
                    BitmapImage image = DownloadImage(uri);
                    if (image != null)
                    {
                        return image;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// The ASIN cover is tried first and the archive second. A null result moves on to the next
        /// source, but an exception from the ASIN download propagates before the archive is tried.
        /// Null means neither source gave an image.
        /// </summary>
        public BitmapImage GetCover(Release release)
        {
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }

            if (!string.IsNullOrEmpty(release.Asin))
            {
                BitmapImage image = GetAmazonCover(release.Asin);
                if (image != null)
                {
                    return image;
                }
            }
            if (!string.IsNullOrEmpty(release.Gid))
            {
                BitmapImage image = GetCoverArtArchiveCover(release.Gid);
                if (image != null)
                {
                    return image;
                }
            }

            return null;
        }

        /// <summary>
        /// Downloads the cover of the release asynchronous.
        /// </summary>
        /// <param name="release">The release.</param>
        public void DownloadCoverAsync(Release release)
        {
            if (release == null)
            {
                throw new ArgumentNullException("release");
            }

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += worker_DoWork;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.WorkerSupportsCancellation = true;

            // The link has to exist before RunWorkerAsync, otherwise a fast worker could complete
            // before its release is recorded and the events would carry a null release.
            workerReleaseLink.TryAdd(worker, release);

            worker.RunWorkerAsync(release);
        }

        /// <summary>
        /// This runs on a thread-pool thread. An exception thrown by GetCover is captured by
        /// BackgroundWorker into e.Error, and a null image is stored as a null Result.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Release release = e.Argument as Release;
            if (release != null)
            {
                BitmapImage image = GetCover(release);
                e.Result = image;
            }
        }

        /// <summary>
        /// BackgroundWorker raises this on the context that called RunWorkerAsync when one exists,
        /// for example the WPF UI thread, so handlers of the two events usually run there.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Release release = null;
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker != null)
            {
                //get link from dictionary
                workerReleaseLink.TryRemove(worker, out release);
            }

            if (e.Cancelled)
            {
                // The user canceled the operation.
                return;
            }
            else if (e.Error != null)
            {
                // There was an error during the operation.
                if (this.ImageDownloadFailed != null)
                    this.ImageDownloadFailed(e.Error, release);
            }
            else
            {
                // The operation completed normally.
                if (e.Result != null)
                {
                    BitmapImage result = e.Result as BitmapImage;
                    if (result != null && this.ImageDownloadCompleted != null)
                        this.ImageDownloadCompleted(result, release);
                }
            }
        }

        /// <summary>
        /// Downloads the image from uri and returns it.
        /// </summary>
        /// <param name="uri">The Uri which points to the image.</param>
        /// <returns>The image.</returns>
        private BitmapImage DownloadImage(Uri uri)
        {
            // Loads the bytes fully into memory and decodes them as a WPF bitmap. It returns null
            // for a null URI and for a 1×1 result; download and decode errors propagate.
            if (uri != null)
            {
                using (WebClient client = new WebClient())
                {
                    client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Default);
                    byte[] data = client.DownloadData(uri);

                    if (data == null)
                    {
                        return null;
                    }

                    MemoryStream imageStream = new MemoryStream(data);
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = imageStream;
                    // OnLoad makes EndInit read the whole stream at once, which is what allows the
                    // stream to be closed right after.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    // Freezing makes the bitmap immutable, so it can be created on a worker thread
                    // and used on the UI thread by the async cover path.
                    image.Freeze();
                    imageStream.Close();
                    // A 1×1 pixel image is treated as no cover at all, the same as an empty
                    // download.
                    if (image.PixelHeight != 1 || image.PixelWidth != 1)
                    {
                        return image;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Recognition runs in three steps: UseFfmpeg converts the file to WAV,
        /// GetFingerprintAndDuration runs fpcalc on it, and the fingerprint lookup is posted. A
        /// missing input file, missing tools or a non-zero ffmpeg exit throw before any request is
        /// sent.
        /// </summary>
        public List<Track> RecognizeMp3File(string filePath, ReleaseType? type = null)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                throw new FileNotFoundException("File not found!");
            }

            string wavFile = UseFfmpeg(filePath);
            if (string.IsNullOrEmpty(wavFile) || !File.Exists(wavFile))
            {
                throw new FileNotFoundException("Wav-file not found!");
            }

            string fingerprint;
            string length;
            // The temporary wav is removed before the network call, so neither a failing
            // fingerprint step nor a failing lookup leaves it behind.
            try
            {
                GetFingerprintAndDuration(wavFile, out fingerprint, out length);
            }
            finally
            {
                if (File.Exists(wavFile))
                {
                    File.Delete(wavFile);
                }
            }

            // If fpcalc printed no fingerprint or no duration, the method returns null without
            // contacting the service.
            if (!string.IsNullOrEmpty(fingerprint) && !string.IsNullOrEmpty(length))
            {
                string url = string.Format("{0}/fingerprint/", Url);
                // Both values are sent exactly as fpcalc printed them, e.g.
                // "fingerprint=AQAD...&duration=215", with no URL encoding.
                string parameter = string.Format("fingerprint={0}&duration={1}", fingerprint, length);
                if (type != null)
                    parameter = string.Format("fingerprint={0}&duration={1}&releaseType={2}", fingerprint, length, type.ToString());
                string jsonString = downloadJson(url, parameter);

                JObject jsonObj = JObject.Parse(jsonString);
                _lastResponse = jsonObj.ToString();

                return ParseJsonFingerprintRequest(jsonString);
            }

            return null;
        }

        /// <summary>
        /// Groups the recognized tracks by artist name, keeping the service's order within each
        /// artist. Tracks with an empty artist name are left out. It returns null when recognition
        /// found nothing, and an empty dictionary when every track lacked an artist.
        /// </summary>
        public Dictionary<string, List<Track>> RecognizeMp3FileByArtists(string filePath, ReleaseType? type = null)
        {
            List<Track> tracks = RecognizeMp3File(filePath, type);

            if (tracks != null && tracks.Count > 0)
            {
                Dictionary<string, List<Track>> dictionary = new Dictionary<string, List<Track>>();
                foreach (Track track in tracks)
                {
                    if (!string.IsNullOrEmpty(track.ArtistName))
                    {
                        if (dictionary.ContainsKey(track.ArtistName))
                        {
                            if (dictionary[track.ArtistName] == null)
                            {
                                dictionary[track.ArtistName] = new List<Track>();
                            }
                            dictionary[track.ArtistName].Add(track);
                        }
                        else
                            dictionary.Add(track.ArtistName, new List<Track>() { track });
                    }
                }

                return dictionary;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets albums by artist name or album name.
        /// </summary>
        /// <param name="name">Artist name or album name.</param>
        /// <param name="type">The release type.</param>
        /// <returns>List of releases or null</returns>
        public List<Release> GetAlbumByInterpretOrAlbumName(string name, ReleaseType? type = null)
        {
            // The name is not checked before encoding. Unlike the artist-and-track search, an
            // empty reply here raises NullReferenceException and LastResponse keeps the raw text.
            string url = string.Format("{0}/artist/release/", Url);
            string parameter = string.Format("query={0}", WebUtility.UrlEncode(name));
            if (type != null)
                parameter = string.Format("query={0}&releaseType={1}", WebUtility.UrlEncode(name), type.ToString());
            string jsonString = downloadJson(url, parameter);

            if (string.IsNullOrEmpty(jsonString))
            {
                throw new NullReferenceException("Response string is null");
            }
            _lastResponse = jsonString;

            List<Release> list = ParseJsonInterpretOrAlbumNameRequest(jsonString);
            if (list != null)
            {
                return list;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the json string into a list of tracks.
        /// </summary>
        /// <param name="json">The read json data.</param>
        private List<Track> ParseJsonFingerprintRequest(string json)
        {
            // Links releases to tracks through shared track list ids, then merges tracks that
            // repeat the same artist and title. It returns an empty list when the reply has no
            // tracks.
            if (string.IsNullOrEmpty(json))
            {
                throw new ArgumentNullException("json");
            }

            List<Track> tracks = new List<Track>();

            JObject jsonObj = JObject.Parse(json);
            JObject info = (JObject)jsonObj["info"];
            JObject data = (JObject)jsonObj["data"];

            JArray jsonTracks = (JArray)data["tracks"];
            JArray jsonReleases = (JArray)data["releases"];

            List<Release> releases = new List<Release>();
            if (jsonReleases != null && jsonReleases.Count > 0)
            {
                foreach (JToken jsonRelease in jsonReleases)
                {
                    JObject o = (JObject)jsonRelease;
                    Release release = ParseRelease(o);
                    releases.Add(release);
                }
            }

            List<Track> allTracks = new List<Track>();
            foreach (JToken jsonTrack in jsonTracks)
            {
                JObject obj = (JObject)jsonTrack;
                Track track = ParseTrack(obj);

                allTracks.Add(track);
            }

            if (allTracks.Count > 0)
            {
                // For each medium of each release, the first track with the same track list id
                // gets the release added to its Releases. The release takes that track's position
                // and the medium's position.
                foreach (Release release in releases)
                {
                    if (release.Media != null && release.Media.Count > 0)
                    {
                        foreach (Medium medium in release.Media)
                        {
                            Track track = allTracks.Find(p => p.TrackListId == medium.TrackListId);
                            if (track != null)
                            {
                                // A release with several matching media keeps the positions of its
                                // last matching medium.
                                release.Position = track.Position;
                                release.MediumPosition = medium.Position;

                                if (track.Releases == null)
                                {
                                    track.Releases = new List<Release>();
                                }
                                track.Releases.Add(release);
                            }
                        }
                    }
                }

                // Tracks with equal ArtistName and Name collapse into the first one seen. If
                // tracks t1 and t2 are both "Abba"/"Waterloo" and t2 carries release r2, t2's
                // releases go into t1 and t2 is dropped. A repeat without releases is still added
                // as a separate entry.
                foreach (Track track in allTracks)
                {
                    Track found = tracks.Find(p => string.Equals(p.ArtistName, track.ArtistName) && string.Equals(p.Name, track.Name));
                    if (found != null && track.Releases != null && track.Releases.Count > 0)
                    {
                        if (found.Releases == null)
                        {
                            found.Releases = track.Releases;
                        }
                        else
                        {
                            found.Releases.AddRange(track.Releases);
                        }
                    }
                    else
                    {
                        track.Loaded = true;
                        tracks.Add(track);
                    }
                }
            }

            return tracks;
        }

        /// <summary>
        /// Parses the json string into a list of releases.
        /// </summary>
        /// <param name="json">The read json data.</param>
        private List<Release> ParseJsonArtistAndTracknameRequest(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                throw new ArgumentNullException("json");
            }

            List<Release> releases = new List<Release>();

            JObject jsonObj = JObject.Parse(json);

            JObject data = (JObject)jsonObj["data"];
            JArray jsonTracks = (JArray)data["tracks"];
            JArray jsonReleases = (JArray)data["releases"];

            List<Track> tracks = new List<Track>();
            foreach (JToken token in jsonTracks)
            {
                JObject o = (JObject)token;
                JObject obj = (JObject)o["obj"];
                Track track = ParseTrack(obj);
                tracks.Add(track);
            }

            // Each release takes its positions from the first medium whose track list id matches a
            // returned track. A release with no match keeps its default positions but is still
            // returned.
            foreach (JToken token in jsonReleases)
            {
                JObject o = (JObject)token;
                Release release = ParseRelease(o);
                if (release != null)
                {
                    if (release.Media != null && release.Media.Count > 0)
                    {
                        foreach (Medium medium in release.Media)
                        {
                            if (!string.IsNullOrEmpty(medium.TrackListId))
                            {
                                Track track = tracks.Find(p => p.TrackListId == medium.TrackListId);
                                if (track != null)
                                {
                                    release.MediumPosition = medium.Position;
                                    release.Position = track.Position;
                                    break;
                                }
                            }
                        }
                    }
                    releases.Add(release);
                }
            }

            return releases;
        }

        /// <summary>
        /// Parses the json string into a release and tracks of media.
        /// </summary>
        /// <param name="json">The read json data.</param>
        private Release ParseJsonAlbumIdRequest(string json)
        {
            // Builds one release from the reply and fills its media with the tracks that share
            // their track list id. Tracks matching no medium are dropped, and every medium is then
            // marked loaded.
            if (string.IsNullOrEmpty(json))
            {
                throw new ArgumentNullException("json");
            }

            JObject jsonObj = JObject.Parse(json);
            JObject data = (JObject)jsonObj["data"];

            // Despite the plural key, "releases" holds a single object here; an array in that
            // place fails the cast.
            JObject jsonRelease = (JObject)data["releases"];

            Release release = ParseRelease(jsonRelease);

            // Parse tracks
            JArray jsonTracks = (JArray)data["tracks"];
            foreach (JToken token in jsonTracks)
            {
                JObject obj = (JObject)token;
                Track track = ParseTrack(obj);
                Medium med = release.Media.Find(p => p.TrackListId == track.TrackListId);
                if (med != null)
                {
                    med.Tracks.Add(track);
                }
            }

            foreach (Medium med in release.Media)
            {
                med.Loaded = true;
            }

            return release;
        }

        /// <summary>
        /// Parses the json string into a list of tracks.
        /// </summary>
        /// <param name="json">The read json data.</param>
        private List<Track> ParseJsonAlbumTracksRequest(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                throw new ArgumentNullException("json");
            }

            List<Track> tracks = new List<Track>();

            JObject jsonObj = JObject.Parse(json);
            // Here "data" is itself the track array, with no "tracks" wrapper and no "obj"
            // nesting.
            JArray jsonTracks = (JArray)jsonObj["data"];

            foreach (JToken token in jsonTracks)
            {
                JObject obj = (JObject)token;
                Track track = ParseTrack(obj);
                tracks.Add(track);
            }

            return tracks;
        }

        /// <summary>
        /// Converts the input to a WAV file next to the other temporary files and returns its path.
        /// It throws if the input or ffmpeg is missing, or if ffmpeg exits non-zero. In that case
        /// the message is ffmpeg's stderr when it wrote any.
        /// </summary>
        private static string UseFfmpeg(string pathToMp3File)
        {
            if (string.IsNullOrEmpty(pathToMp3File) || !File.Exists(pathToMp3File))
            {
                throw new FileNotFoundException("File not found!");
            }

            // Folder for the resampled wav files.
            string tempFolder = Path.GetTempPath();
            if (string.IsNullOrEmpty(tempFolder) || !Directory.Exists(tempFolder))
            {
                tempFolder = Path.GetDirectoryName(pathToMp3File);
            }

            // Last resort to local application data folder.
            if (string.IsNullOrEmpty(tempFolder) || !Directory.Exists(tempFolder))
            {
                tempFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }

            // The WAV is named after the input, e.g. "song.mp3" gives "<temp>/song.wav".
            string wavFile = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(pathToMp3File) + ".wav");
            if (File.Exists(wavFile))
            {
                // An existing file of that name is never overwritten; a GUID is appended instead,
                // e.g. "song3f2a….wav".
                wavFile = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(pathToMp3File) + Guid.NewGuid() + ".wav");
            }

            // Both paths are quoted so spaces survive. ffmpeg picks the output format from the
            // ".wav" extension.
            string arguments = string.Format(@"-i ""{0}"" ""{1}""", pathToMp3File, wavFile);
            string ffmpegPath = "ffmpeg.exe";

            // Next check if ffmpeg works in the program folder.
            if (Assembly.GetEntryAssembly() != null && !string.IsNullOrEmpty(Assembly.GetEntryAssembly().Location))
            {
                string startupPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                if (!string.IsNullOrEmpty(startupPath))
                {
                    string ffmpegDirectory = Path.Combine(startupPath, "ffmpeg32bit");
                    // A pointer size of 8 means the process runs 64-bit, so the matching ffmpeg
                    // build folder is used.
                    if (IntPtr.Size == 8)
                    {
                        ffmpegDirectory = Path.Combine(startupPath, "ffmpeg64bit");
                    }
                    ffmpegPath = Path.Combine(ffmpegDirectory, "ffmpeg.exe");
                }
            }

            // When the entry assembly has no location, the bare "ffmpeg.exe" is checked against
            // the current working directory only. The system PATH is not searched.
            if (!File.Exists(ffmpegPath))
            {
                throw new FileNotFoundException("Ffmpeg does not exist");
            }

            Process process = Process.Start(new ProcessStartInfo(ffmpegPath, arguments)
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                RedirectStandardError = true,
                UseShellExecute = false
            });

            int exitCode = -1;
            string output = null;
            if (process != null)
            {
                // Stderr is read to the end before waiting, so ffmpeg's progress output cannot
                // fill the pipe and stall the process. This read returns only when ffmpeg closes
                // stderr.
                output = process.StandardError.ReadToEnd();

                process.WaitForExit(60000);
                exitCode = process.ExitCode;

                process.Close();
            }

            // A null process leaves exitCode at -1 and output empty, which ends in the generic
            // error message.
            if (exitCode == 0)
            {
                return wavFile;
            }
            else if (!string.IsNullOrEmpty(output))
            {
                throw new Exception(output);
            }
            else
            {
                throw new Exception("Error occurs using Ffmpeg!");
            }
        }

        /// <summary>
        /// Runs fpcalc from the program folder, or "fpcalc.exe" relative to the working directory,
        /// and reads its KEY=value output. Either out value stays null when fpcalc prints no such
        /// line.
        /// </summary>
        private static void GetFingerprintAndDuration(string wavFile, out string fingerprint, out string length)
        {
            fingerprint = null;
            length = null;

            string fpcalcPath = "fpcalc.exe";
            if (Assembly.GetEntryAssembly() != null && !string.IsNullOrEmpty(Assembly.GetEntryAssembly().Location))
            {
                string startupPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                if (!string.IsNullOrEmpty(startupPath))
                {
                    fpcalcPath = Path.Combine(startupPath, "fpcalc.exe");
                }
            }

            if (!File.Exists(fpcalcPath))
            {
                throw new FileNotFoundException("fpcalc.exe does not exist");
            }

            // The WAV path is quoted, so paths containing spaces stay one argument.
            ProcessStartInfo info = new ProcessStartInfo(fpcalcPath, " \"" + wavFile + "\"");
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.UseShellExecute = false;

            using (Process p = Process.Start(info))
            {
                // Both pipes are drained before the wait, so fpcalc never blocks on a full one.
                p.BeginErrorReadLine();
                StringReader reader = new StringReader(p.StandardOutput.ReadToEnd());
                p.WaitForExit(60000);
                while (reader.Peek() >= 0)
                {
                    string data = reader.ReadLine();
                    // The text after the first "=" is taken, e.g. "DURATION=215" gives "215". The
                    // prefix "FINGER" matches the "FINGERPRINT=" line.
                    if (data.StartsWith("DURATION"))
                    {
                        length = data.Substring(data.IndexOf(@"=") + 1);
                    }
                    if (data.StartsWith("FINGER"))
                    {
                        fingerprint = data.Substring(data.IndexOf(@"=") + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Parses the json string into a list of releases.
        /// </summary>
        /// <param name="json">The read json data.</param>
        private List<Release> ParseJsonInterpretOrAlbumNameRequest(string json)
        {
            // Each element of the "data" array pairs a release under "obj" with a numeric "score"
            // that is copied onto the release. A missing "obj" makes ParseRelease throw.
            if (string.IsNullOrEmpty(json))
            {
                throw new ArgumentNullException("json");
            }

            List<Release> list = new List<Release>();

            JObject jsonObj = JObject.Parse(json);
            JArray jsonReleases = (JArray)jsonObj["data"];

            foreach (JToken token in jsonReleases)
            {
                JObject o = (JObject)token;
                JObject obj = (JObject)o["obj"];
                Release release = ParseRelease(obj);
                release.Score = (double)o["score"];
                list.Add(release);
            }

            return list;
        }
        
        /// <summary>
        /// Maps one track object to a Track; a null object throws. The string fields stay null when
        /// their key is absent.
        /// </summary>
        private Track ParseTrack(JObject obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            Track track = new Track();
            track.Id = (string)obj["_id"];
            track.Mid = (string)obj["recordingMid"];
            track.ArtistName = (string)obj["artistName"];
            track.Name = (string)obj["name"];
            // Numeric fields are cast to string only to test presence. A JSON 215000 reads as
            // "215000" and then converts to int, while an absent key leaves Duration at its
            // default.
            if (!string.IsNullOrEmpty((string)obj["length"]))
            {
                track.Duration = (int)obj["length"];
            }
            if (!string.IsNullOrEmpty((string)obj["position"]))
            {
                // Position is narrowed to short, so the value must fit in -32768..32767 or the
                // conversion throws.
                track.Position = (short)obj["position"];
            }
            track.TrackListId = (string)obj["trackListId"];

            return track;
        }

        /// <summary>
        /// Maps one release object, and its media, to a Release; a null object throws.
        /// </summary>
        private Release ParseRelease(JObject obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            Release release = new Release();
            release.Id = (string)obj["_id"];
            release.Gid = (string)obj["gid"];
            release.Name = (string)obj["name"];
            release.ArtistName = (string)obj["artistName"];
            release.Asin = (string)obj["asin"];
            release.CountryName = (string)obj["countryName"];
            release.CountryShortName = (string)obj["countryShortName"];
            ReleaseType type;
            // Matching ignores case, so "album" and "ALBUM" both give Album. Null or unknown text
            // leaves ReleaseType at its default, without an error.
            if (Enum.TryParse<ReleaseType>((string)obj["releaseType"], true, out type))
                release.ReleaseType = type;
            // Each date part is set only when present, so a release may have just a year.
            if (!string.IsNullOrEmpty((string)obj["dateDay"]))
            {
                release.DateDay = (short)obj["dateDay"];
            }
            if (!string.IsNullOrEmpty((string)obj["dateMonth"]))
            {
                release.DateMonth = (short)obj["dateMonth"];
            }
            if (!string.IsNullOrEmpty((string)obj["dateYear"]))
            {
                release.DateYear = (short)obj["dateYear"];
            }

            List<Medium> media = new List<Medium>();
            // Media objects use "tracklistId" with a lowercase l, while tracks use "trackListId".
            // The two keys must stay distinct for the id matching done by the parsers.
            JArray jsonMedia = (JArray)obj["media"];
            if (jsonMedia != null && jsonMedia.Count > 0)
            {
                foreach (JToken token in jsonMedia)
                {
                    JObject o = (JObject)token;

                    Medium medium = new Medium();
                    // Unlike track fields, "position" is required here; a missing value makes the
                    // int cast throw.
                    medium.Position = (int)o["position"];
                    medium.TrackListId = (string)o["tracklistId"];

                    media.Add(medium);
                }
            }
            // Media is always a list, empty when the object has no media, so callers can iterate
            // it without a null check.
            release.Media = media;

            return release;
        }

        /// <summary>
        /// Downloads the json data.
        /// </summary>
        /// <param name="url">The url.</param>
        /// <param name="parameter">The parameters.</param>
        /// <returns>The downloaded json data.</returns>
        private string downloadJson(string url, string parameter)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentNullException("url");
            }
            if (string.IsNullOrEmpty(parameter))
            {
                throw new ArgumentNullException("parameter");
            }

            string data = "";

            // ContentLength has to be the UTF-8 byte count, not the character count; "é" is one
            // character but two bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(parameter);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = bytes.Length;

            using (Stream stream = req.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);

                // GetResponse throws WebException for error statuses such as 404 or 500, so
                // callers only ever see text from successful replies.
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                using (Stream responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            data = reader.ReadToEnd();
                        }
                    }
                }
            }

            return data;
        }
    }
}
