// Stand-in: the storage buckets on s3.amazonaws.com (path style, /<bucket>/<key>): the version
// manifest, the Envoy help manifest and zips, the help videos and the Envoy software files. Served
// from stubs/Servers/buckets/<bucket>/. At start, each folder named <name>.zip.d is zipped to
// <name>.zip, and text files holding $size:KEY$, $md5:KEY$ or $unzipped:KEY$ get those values of the
// file KEY of the same bucket filled in; both results go to <data>/buckets and take precedence. A
// bucket itself (GET /<bucket>) answers an S3 ListBucketResult of what it holds.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Servers
{
    public class Buckets
    {
        readonly string source, built;

        public Buckets(string root, string dataDir)
        {
            source = Path.Combine(root, "buckets");
            built = Path.Combine(dataDir, "buckets");
            if (Directory.Exists(built)) Directory.Delete(built, true);
            Directory.CreateDirectory(built);
            foreach (var bucket in Directory.GetDirectories(source))
            {
                var name = Path.GetFileName(bucket);
                foreach (var dir in Directory.GetDirectories(bucket, "*.zip.d", SearchOption.AllDirectories))
                {
                    var zip = Path.Combine(built, name, Path.GetRelativePath(bucket, dir)[..^2]);
                    Directory.CreateDirectory(Path.GetDirectoryName(zip));
                    ZipFile.CreateFromDirectory(dir, zip);
                    File.SetLastWriteTimeUtc(zip, Directory.GetLastWriteTimeUtc(dir));
                }
                foreach (var key in Keys(name).Where(k => Regex.IsMatch(k, @"\.(xml|json|sum|txt)$")))
                {
                    var text = File.ReadAllText(PathOf(name, key));
                    var filled = Regex.Replace(text, @"\$(size|md5|unzipped):([^$]+)\$", mm => Fill(name, mm.Groups[1].Value, mm.Groups[2].Value));
                    if (filled == text) continue;
                    var target = Path.Combine(built, name, key);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.WriteAllText(target, filled);
                }
            }
        }

        string Fill(string bucket, string what, string key)
        {
            var path = PathOf(bucket, key);
            if (path == null) throw new FileNotFoundException("bucket file named in a placeholder is missing", bucket + "/" + key);
            return what switch
            {
                "size" => new FileInfo(path).Length.ToString(),
                "md5" => Md5(path),
                _ => ZipFile.OpenRead(path).Entries.Sum(e => e.Length).ToString()
            };
        }

        static string Md5(string path) => Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

        /// <summary>Every key of a bucket, built files included, the .zip.d folders left out.</summary>
        IEnumerable<string> Keys(string bucket)
        {
            var keys = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var dir in new[] { Path.Combine(source, bucket), Path.Combine(built, bucket) })
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        var key = Path.GetRelativePath(dir, f).Replace('\\', '/');
                        if (!key.Split('/').Any(part => part.EndsWith(".zip.d"))) keys.Add(key);
                    }
            return keys;
        }

        string PathOf(string bucket, string key)
        {
            if (key.Contains("..")) return null;
            foreach (var dir in new[] { built, source })
            {
                var p = Path.Combine(dir, bucket, key);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        public Response Handle(Request r)
        {
            var path = r.Path.TrimStart('/');
            int slash = path.IndexOf('/');
            var bucket = slash < 0 ? path : path[..slash];
            var key = slash < 0 ? "" : path[(slash + 1)..];
            if (bucket.Length == 0 || !Directory.Exists(Path.Combine(source, bucket)))
                return Response.Text(404, S3Error("NoSuchBucket", bucket), "application/xml");
            if (r.Method != "GET" && r.Method != "HEAD") return Response.Text(405, S3Error("MethodNotAllowed", key), "application/xml");
            if (key.Length == 0) return List(bucket, r.Query.GetValueOrDefault("prefix", ""));
            var file = PathOf(bucket, key);
            if (file == null) return Response.Text(404, S3Error("NoSuchKey", key), "application/xml");
            var etag = "\"" + Md5(file) + "\"";
            var resp = new Response();
            if (r.Header("If-None-Match") == etag) resp.Status = 304;
            else resp.Body = File.ReadAllBytes(file);
            resp.Headers.Add(new("ETag", etag));
            resp.Headers.Add(new("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("R")));
            resp.Headers.Add(new("Content-Type", Type(key)));
            if (r.Method == "HEAD") resp.Headers.Add(new("Content-Length", new FileInfo(file).Length.ToString()));
            return resp;
        }

        Response List(string bucket, string prefix)
        {
            XNamespace ns = "http://s3.amazonaws.com/doc/2006-03-01/";
            var result = new XElement(ns + "ListBucketResult",
                new XElement(ns + "Name", bucket), new XElement(ns + "Prefix", prefix), new XElement(ns + "Marker", ""),
                new XElement(ns + "MaxKeys", 1000), new XElement(ns + "IsTruncated", "false"));
            foreach (var key in Keys(bucket).Where(k => k.StartsWith(prefix)))
            {
                var file = PathOf(bucket, key);
                result.Add(new XElement(ns + "Contents",
                    new XElement(ns + "Key", key),
                    new XElement(ns + "LastModified", File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-ddTHH:mm:ss.fffZ")),
                    new XElement(ns + "ETag", "\"" + Md5(file) + "\""),
                    new XElement(ns + "Size", new FileInfo(file).Length),
                    new XElement(ns + "StorageClass", "STANDARD")));
            }
            return Response.Text(200, new XDocument(new XDeclaration("1.0", "UTF-8", null), result).Declaration + "\n" + result, "application/xml");
        }

        static string S3Error(string code, string what) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<Error><Code>" + code + "</Code><Message>" + System.Security.SecurityElement.Escape(what) + "</Message></Error>";

        static string Type(string key) => Path.GetExtension(key).ToLowerInvariant() switch
        {
            ".json" => "application/json", ".xml" => "application/xml", ".zip" => "application/zip",
            ".png" => "image/png", ".jpg" => "image/jpeg", ".mp4" => "video/mp4", ".html" or ".htm" => "text/html",
            ".txt" or ".sum" or ".rb" => "text/plain", _ => "application/octet-stream"
        };
    }
}
