using System;
using System.IO;
using System.Threading;

namespace CynoRen.MemGuard
{
    internal interface IUpdateChannelFetch
    {
        UpdateChannelResponse Open(Uri address, CancellationToken cancellation);
    }

    /// <summary>
    /// Channel layout: the mutable memguard/stable/manifest.txt names the release; its signature
    /// and payload live under memguard/releases/&lt;manifest digest&gt;/, which never changes once
    /// published. The manifest is verified and offered to onManifest before any payload byte is
    /// fetched.
    /// </summary>
    internal sealed class UpdateTransport
    {
        private readonly Uri channel;
        private readonly IUpdateChannelFetch fetch;

        internal UpdateTransport(string baseUrl, IUpdateChannelFetch fetch)
        {
            channel = new Uri(baseUrl, UriKind.Absolute);
            this.fetch = fetch;
        }

        /// <summary>
        /// Returns the folder holding manifest.txt, manifest.sig and a verified MemGuard.exe.
        /// Network faults surface as UpdateChannelUnavailableException or HttpRequestException,
        /// bad data as InvalidDataException or CryptographicException.
        /// </summary>
        internal string Download(string root, string publicKey, Action<UpdateManifest> onManifest,
            CancellationToken cancellation)
        {
            byte[] raw = Fetch(new Uri(channel, "memguard/stable/manifest.txt"), 2048, cancellation);
            Uri release = new Uri(channel, "memguard/releases/" + UpdateFiles.Hash(raw) + "/");
            byte[] signature = Fetch(new Uri(release, "manifest.sig"), 64, cancellation);
            UpdateManifest manifest = UpdateManifest.Parse(raw, signature, publicKey);
            onManifest(manifest);
            cancellation.ThrowIfCancellationRequested();
            // One folder per release digest, so an interrupted download resumes in the same place.
            string folder = UpdateFiles.PathOf(Path.Combine(root, ".download-" + UpdateFiles.EvidenceId(manifest.Digest)));
            Directory.CreateDirectory(folder); UpdateFiles.PathOf(folder);
            UpdateFiles.WriteSame(Path.Combine(folder, "manifest.txt"), manifest.Raw);
            UpdateFiles.WriteSame(Path.Combine(folder, "manifest.sig"), manifest.Signature);
            string exe = UpdateFiles.PathOf(Path.Combine(folder, "MemGuard.exe"));
            // The final name only ever holds a verified payload.
            if (!File.Exists(exe))
            {
                string partial = UpdateFiles.PathOf(exe + ".partial");
                using (FileStream output = UpdateFiles.OpenPartial(partial))
                {
                    Receive(new Uri(release, "MemGuard.exe"), manifest.Bytes, output, cancellation);
                    output.Flush(true);
                }
                UpdateStore.VerifyExe(partial, manifest);
                File.Move(partial, exe);
            }
            return folder;
        }

        private byte[] Fetch(Uri address, long cap, CancellationToken cancellation)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                Receive(address, cap, buffer, cancellation);
                return buffer.ToArray();
            }
        }

        // Only a 200 answered by the requested address itself counts; a body over cap is refused
        // as it streams. Cancelling closes the response, so a stalled read ends too.
        private void Receive(Uri address, long cap, Stream sink, CancellationToken cancellation)
        {
            using (UpdateChannelResponse response = fetch.Open(address, cancellation))
            using (cancellation.Register(response.Dispose))
            {
                if (response.Status != 200 || response.Body == null) throw new UpdateChannelUnavailableException();
                if (response.Address != address || response.Length > cap)
                    throw new InvalidDataException("Ответ канала отклонён / Channel response refused");
                byte[] chunk = new byte[65536];
                long total = 0;
                while (true)
                {
                    int count;
                    try { count = response.Body.Read(chunk, 0, chunk.Length); }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        throw new UpdateChannelUnavailableException(e);
                    }
                    if (count <= 0) break;
                    total += count;
                    if (total > cap) throw new InvalidDataException("Ответ канала слишком велик / Channel response too large");
                    sink.Write(chunk, 0, count);
                }
                if (response.Length != null && total != response.Length) throw new UpdateChannelUnavailableException();
            }
        }
    }
}
