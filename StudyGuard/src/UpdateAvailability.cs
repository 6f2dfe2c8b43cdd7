/*
 * Reads the settings, downloads the manifest with a size cap, decodes it strictly and verifies its
 * signature, in that order, and returns null when updates are unconfigured or the version is not
 * newer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using StudyGuard.Updates;

namespace StudyGuard
{
    public sealed class UpdateAvailability
    {
        public SignedRelease Release;
        public string Envelope;

        public static async Task<UpdateAvailability> CheckAsync(CancellationToken cancellation)
        {
            UpdateSource source = UpdateSecurity.ReadSource(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.json"));
            if (!UpdateSecurity.IsConfigured(source)) return null;
            byte[] bytes = await UpdateSecurity.DownloadBytesAsync(source.ManifestUrl, UpdateSecurity.MaximumEnvelopeBytes, cancellation, null, null).ConfigureAwait(false);
            // Invalid UTF-8 throws here instead of being replaced, so the text that is verified
            // matches the downloaded bytes.
            string text = new System.Text.UTF8Encoding(false, true).GetString(bytes);
            SignedRelease release = await Task.Run(() => UpdateSecurity.VerifyEnvelope(text, source.PublicKeyXml, UpdateSecurity.CurrentVersion, false)).ConfigureAwait(false);
            // An equal version, such as 2.1 against an installed 2.1, also returns null.
            if (new Version(release.Version) <= UpdateSecurity.CurrentVersion) return null;
            return new UpdateAvailability { Release = release, Envelope = text };
        }
    }
}
