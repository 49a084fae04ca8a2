/*
 * Turns a downloaded release description and its detached signature into a validated update
 * record, then passes the archive on to a content cache. ApplicationUpdateTransport.Read fetches
 * both pieces with size-bounded reads and hands them to ApplicationUpdate.Parse. Parse checks the
 * RSA SHA-256 signature before any XML is read, then checks the root's exact attribute set, dates,
 * sizes, hashes and change notes. Download takes the resulting record and gives the cache an
 * address built from its version, along with the expected size and hash.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace SolteBex.Unified {
/// <summary>
/// Instances come only from Parse, because the constructor is private. Data and Signature hold
/// copies of the verified bytes.
/// </summary>
public sealed class ApplicationUpdate {
    public readonly string Version;
    public readonly string ArchiveHash;
    public readonly string BinaryHash;
    public readonly string ConfigurationHash;
    public readonly long ArchiveBytes;
    public readonly long BinaryBytes;
    public readonly long ConfigurationBytes;
    public readonly string[] Changes;
    public readonly byte[] Data;
    public readonly byte[] Signature;
    public readonly DateTime ExpiresUtc;

    public string Url {
        get {
            // Version has already passed ParseVersion's pattern, so only digits and dots reach
            // this path.
            return "https://downloads.example/software/minelia/library/" + Version + "/MineLia-" + Version + ".zip";
        }
    }

    private ApplicationUpdate(string version, long archiveBytes, string archiveHash, long binaryBytes, string binaryHash, long configurationBytes, string configurationHash, string[] changes, byte[] data, byte[] signature, DateTime expires) {
        Version = version;
        ArchiveBytes = archiveBytes;
        ArchiveHash = archiveHash;
        BinaryBytes = binaryBytes;
        BinaryHash = binaryHash;
        ConfigurationBytes = configurationBytes;
        ConfigurationHash = configurationHash;
        Changes = changes;
        Data = (byte[])data.Clone();
        Signature = (byte[])signature.Clone();
        ExpiresUtc = expires;
    }

    /// <summary>
    /// The pattern demands exactly three parts, each 0 or up to six digits without a leading zero.
    /// "1.20.3" passes, while "1.02.3" and "1.2" fail. A null input becomes an empty string and
    /// fails.
    /// </summary>
    public static Version ParseVersion(string text) {
        Version v;
        if (!Regex.IsMatch(text ?? "", @"^(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})$") ||
            !System.Version.TryParse(text, out v))
            throw new InvalidDataException("رقم إصدار التطبيق غير صالح.");
        return v;
    }

    public bool IsNewerThan(string current) {
        // Compares Version objects rather than strings, so "1.10.0" counts as newer than "1.9.0".
        // It throws if either side is malformed.
        return ParseVersion(Version).CompareTo(ParseVersion(current)) > 0;
    }

    public static ApplicationUpdate Parse(byte[] data, byte[] signature, string publicKey, DateTime utcNow, bool allowExpiredReceipt = false) {
        // Sizes are checked before any cryptography runs. A 384-byte signature matches the
        // 3072-bit key required below, since 3072 / 8 = 384.
        if (data == null || data.Length < 1 || data.Length > 32768 || signature == null || signature.Length != 384)
            throw new InvalidDataException("حجم بيانات تحديث التطبيق غير صالح.");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            // Keeps the imported public key from being stored in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(publicKey);
            // The signature covers the raw bytes and is checked before parsing, so unverified
            // content never reaches the XML reader.
            if (rsa.KeySize != 3072 || !rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new InvalidDataException("لم نستطع إثبات مصدر تحديث التطبيق. لم تتغير نسختك.");
        }
        XDocument document;
        using (MemoryStream input = new MemoryStream(data)) document = Package.ReadXml(input);
        XElement top = document.Root;
        string[] names = new string[] { "schema", "version", "issued", "expires", "archiveBytes", "archiveSha256", "binaryBytes", "binarySha256", "configBytes", "configSha256" };
        DateTime issued, expires;
        // The attribute count plus a presence check for each name means no attribute is missing
        // and none is extra. Issued may be at most 10 minutes ahead of utcNow, to allow for clock
        // skew. Expiry must be later than now unless allowExpiredReceipt is set, later than issue,
        // and within 370 days of it, so an expiry 371 days after issue is rejected.
        if (top == null || top.Name != "MineLiaApplicationUpdate" || top.Attributes().Count() != names.Length ||
            names.Any(delegate(string n) { return top.Attribute(n) == null; }) ||
            (string)top.Attribute("schema") != "minelia-application-update-v1" ||
            top.Elements().Count() != 1 || top.Element("Changes") == null || top.Element("Changes").HasAttributes ||
            !DateTime.TryParseExact((string)top.Attribute("issued"), "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out issued) ||
            !DateTime.TryParseExact((string)top.Attribute("expires"), "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out expires) ||
            issued > utcNow.AddMinutes(10) || (!allowExpiredReceipt && expires <= utcNow) || expires <= issued || expires > issued.AddDays(370))
            throw new InvalidDataException("بيانات تحديث التطبيق قديمة أو غير مكتملة.");
        string version = (string)top.Attribute("version");
        // Called only to validate; it throws on a malformed version.
        ParseVersion(version);
        // The upper limits are 8 MiB for the archive, 32 MiB for the binary and 16 KiB for the
        // configuration.
        long archiveBytes = Length(top, "archiveBytes", 8L * 1024L * 1024L);
        long binaryBytes = Length(top, "binaryBytes", 32L * 1024L * 1024L);
        long configurationBytes = Length(top, "configBytes", 16L * 1024L);
        foreach (string hash in new string[] { "archiveSha256", "binarySha256", "configSha256" })
            Package.CheckHash((string)top.Attribute(hash));
        XElement[] changes = top.Element("Changes").Elements().ToArray();
        // Allows 1 to 8 Change elements. Each must be plain non-blank text of at most 220
        // characters with no control characters, which also rules out line breaks.
        if (changes.Length < 1 || changes.Length > 8 || changes.Any(delegate(XElement n) {
            return n.Name != "Change" || n.HasElements || n.HasAttributes || string.IsNullOrWhiteSpace(n.Value) || n.Value.Length > 220 || n.Value.Any(char.IsControl); }))
            throw new InvalidDataException("وصف التحديث غير صالح.");
        return new ApplicationUpdate(version, archiveBytes, (string)top.Attribute("archiveSha256"), binaryBytes, (string)top.Attribute("binarySha256"), configurationBytes, (string)top.Attribute("configSha256"), changes.Select(delegate(XElement n) { return n.Value; }).ToArray(), data, signature, expires);
    }

    private static long Length(XElement top, string name, long maximum) {
        long value;
        // NumberStyles.None accepts digits only, so "+5", " 5" and "1,000" all fail. The value
        // must also fall between 1 and maximum.
        if (!long.TryParse((string)top.Attribute(name), NumberStyles.None, CultureInfo.InvariantCulture, out value) || value < 1 || value > maximum)
            throw new InvalidDataException("حجم ملف تحديث غير صالح.");
        return value;
    }
}

public class ApplicationUpdateTransport {
    public virtual ApplicationUpdate Read(string key, CancellationToken cancellation) {
        byte[] data = Fetch("https://downloads.example/software/minelia/library/update.xml", 32768, cancellation);
        byte[] sig = Fetch("https://downloads.example/software/minelia/library/update.sig", 384, cancellation);
        // Passes no expiry allowance, so an expired description is rejected here.
        return ApplicationUpdate.Parse(data, sig, key, DateTime.UtcNow);
    }

    internal static byte[] Fetch(string url, int limit, CancellationToken cancellation) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        // Disabling redirects ensures the body comes from the requested address. Both timeouts are
        // 5 seconds.
        request.AllowAutoRedirect = false;
        request.Timeout = request.ReadWriteTimeout = 5000;
        request.UserAgent = "MineLia/0.5.0";
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        // Cancellation aborts the request in progress, and disposing the registration detaches it
        // afterwards.
        using (cancellation.Register(request.Abort))
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream input = response.GetResponseStream())
        using (MemoryStream output = new MemoryStream()) {
            // ContentLength is -1 when the server does not declare it, which passes this check.
            // The read loop therefore enforces the limit as well.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new IOException("تعذر جلب بيانات التحديث.");
            byte[] buffer = new byte[4096];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                cancellation.ThrowIfCancellationRequested();
                // Comparing against the remaining room avoids any overflow. With a limit of 384
                // and 300 bytes already buffered, a read of 85 or more bytes is rejected.
                if (read > limit - output.Length) throw new InvalidDataException("بيانات تحديث أكبر من المسموح.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }

    public virtual CachedContent Download(ApplicationUpdate update, string cache, CancellationToken cancellation, Action<long, long> progress) {
        // Runs first, so a failure here stops the process before anything is downloaded.
        EnsureAvailable();
        return ContentCache.Acquire(cache, update.Url, update.ArchiveBytes, update.ArchiveHash, cancellation, progress);
    }

    public virtual void EnsureAvailable() {
        LibraryService.AssertInstallationAvailable();
    }
}
}
