/*
 * Fetches camera images over HTTP with Basic authentication and hands each finished frame to a
 * Snapshot by filling its reserved buffer and calling ExchangeBuffers. RefreshAsync loads one
 * still and saves the record. PlayAsync polls stills about once per second. PlaySingleAsync and
 * PlaySingleByJpegMarkersAsync read a continuous MJPEG response and split frames by the multipart
 * boundary or by the JPEG start and end markers. Both stream readers use the instance fields
 * loadBuffer and showBuffer and swap them after each frame, so their bookkeeping assumes one
 * stream at a time per instance.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Diagnostics;
using RalriVel.Extensions;
using RalriVel.Models;

namespace RalriVel.Services
{
    public class VideoService : IVideoService
    {
        /// <summary>
        /// Resolution strings passed to the camera URI builder, selected from the saved setting
        /// below.
        /// </summary>
        private const string QvgaResolution = "320x240";
        private const string VgaResolution = "640x480";
        private const string D1Resolution = "704x576";
        private const string HdResolution = "1280x720";
        private const string SnapshotApiMethod = "snapshot";
        private const string MjpegApiMethod = "mjpeg";

        /// <summary>
        /// One client is shared by every instance and created once in the static constructor.
        /// </summary>
        static readonly HttpClient _httpClient;
        private ISettingsService _settingsService;
        /// <summary>
        /// An unknown resolution value yields null, which is passed to GetUri unchanged.
        /// </summary>
        private string CurrResolution => _settingsService.State.Resolution switch
        {
            (int)VideoResolution.Small => QvgaResolution,
            (int)VideoResolution.Medium => VgaResolution,
            (int)VideoResolution.Large => D1Resolution,
            (int)VideoResolution.ExtraLarge => HdResolution,
            _ => null
        };

        static VideoService()
        {
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.ServerCertificateCustomValidationCallback += (sender,
                                                                            certificate,
                                                                            chain,
                                                                            sslPolicyErrors) => { return true; };

            _httpClient = new HttpClient(httpClientHandler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// JPEG start-of-image (FF D8) and end-of-image (FF D9) markers.
        /// </summary>
        private readonly byte[] JpegHeader = { 0xFF, 0xD8 };
        private readonly byte[] JpegStop = { 0xFF, 0xD9 };
        /// <summary>
        /// Two 1 MiB buffers. A stream reader collects bytes in loadBuffer, then swaps the buffers
        /// so the finished frame is in showBuffer and the leftover bytes start loadBuffer.
        /// </summary>
        private byte[] loadBuffer = new byte[1024 * 1024];
        private byte[] showBuffer = new byte[1024 * 1024];

        public VideoService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        public async Task RefreshAsync(Snapshot snapshot, CancellationToken token)
        {
            // The finally block clears IsLoading after success, after an exception, which still
            // reaches the caller, and after the early return for incomplete camera data.
            try
            {
                if (snapshot is null || snapshot.Cam is null || snapshot!.Cam.Host is null || snapshot.Cam.Password is null)
                {
                    return;
                }

                Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} Start load snapshot: {snapshot?.CameraID ?? 0}");
                // The password is decrypted once and cached on the snapshot; requests use
                // snapshot.Password.
                CheckPassword(snapshot);
                string uri = snapshot.Cam.GetUri(SnapshotApiMethod, CurrResolution);
                await GetSnapshotBufferAsync(snapshot, uri, token);
                _settingsService.Storage.SaveRec(snapshot);
                Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} Loaded snapshot: {snapshot?.CameraID ?? 0}, len={snapshot.Length}");
            }
            finally
            {
                snapshot?.IsLoading = false;
            }
        }

        /// <summary>
        /// Polls stills until cancelled. Cancelling during Task.Delay throws
        /// OperationCanceledException to the caller, because nothing here catches it.
        /// </summary>
        public async Task PlayAsync(Snapshot snapshot, CancellationToken token)
        {
            if (snapshot is null || snapshot.Cam is null || snapshot!.Cam.Host is null || snapshot.Cam.Password is null)
            {
                return;
            }

            CheckPassword(snapshot);
            string uri = snapshot.Cam.GetUri(SnapshotApiMethod, CurrResolution);
            DateTime dtPrev = DateTime.Now;
            while (!token.IsCancellationRequested)
            {
                await GetSnapshotBufferAsync(snapshot, uri, token);
                DateTime dtNow = DateTime.Now;
                // Pacing example: a fetch taking 300 ms waits 1000 - 300 = 700 ms, while a 1200 ms
                // fetch is followed at once by the next. Resetting dtPrev after the wait makes the
                // next measurement cover only the fetch.
                int delay = (int)(dtNow - dtPrev).TotalMilliseconds;
                dtPrev = dtNow;
                if (delay < 950)
                {
                    await Task.Delay(1000 - delay, token);
                    dtPrev = DateTime.Now;
                }
            }
        }

        public async Task PlaySingleAsync(Snapshot snapshot, CancellationToken token)
        {
            if (snapshot is null || snapshot.Cam is null || snapshot!.Cam.Host is null || snapshot.Cam.Password is null)
            {
                return;
            }

            CheckPassword(snapshot);

            string uri = snapshot.Cam.GetUri(MjpegApiMethod, CurrResolution, _settingsService.State.VideoRate);
            int downloadedBytes = 0;
            // 1048576 - 8192 = 1040384: once this many bytes are buffered without a frame end,
            // another 8192-byte read would no longer be sure to fit in the 1 MiB buffer, so the
            // frame is rejected.
            int stopLength = 1024 * 1024 - 1024 * 8;
            try
            {
                using var requestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
                var authToken = Encoding.ASCII.GetBytes(snapshot.Cam.Login + ":" + snapshot.Password);
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));
                using var responseMessage = await _httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, token);
                using var stream = await responseMessage.Content.ReadAsStreamAsync(token);
                string contentType = responseMessage.Content.Headers.TryGetValues("Content-Type", out var values) ? values.FirstOrDefault() : null;
                // Any exception, including this one, "Too big frame!" and cancellation, is caught
                // at the end and ends the stream silently.
                if (string.IsNullOrEmpty(contentType) || !contentType.Contains('='))
                {
                    throw new Exception("Invalid content-type header.  The camera is likely not returning a proper MJPEG stream.");
                }
                
                // The boundary is the text after the first '=', without quotes and with a "--"
                // prefix: "multipart/x-mixed-replace; boundary=frame" gives "--frame".
                string boundary = contentType.Split('=')[1].Replace("\"", "");
                byte[] boundaryBytes = Encoding.UTF8.GetBytes(boundary.StartsWith("--") ? boundary : "--" + boundary);
                int boundaryLength = boundaryBytes.Length;
                // Closing the stream on cancellation ends a pending read; the read's exception is
                // then swallowed by the final catch.
                using var ctr = token.Register(() =>
                {
                    stream.Close();
                });

                int bytesRead;
                // Each read appends up to 8192 bytes after the bytes already collected for the
                // current frame.
                while ((bytesRead = await stream.ReadAsync(loadBuffer, downloadedBytes, 8192, token)) > 0)
                {
                    // Only the new chunk is searched. A match at index 0 can occur only when
                    // nothing was buffered, and is the boundary in front of a part, so the search
                    // repeats past it to find the boundary ending that part.
                    int boundaryIndex = ScanBytes(loadBuffer, boundaryBytes, downloadedBytes, bytesRead);
                    if (boundaryIndex == 0)
                    {
                        boundaryIndex = ScanBytes(loadBuffer, boundaryBytes, boundaryLength, bytesRead - boundaryLength);
                    }

                    if (boundaryIndex == -1)
                    {
                        downloadedBytes += bytesRead;
                        if (downloadedBytes < stopLength)
                        {
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                        else
                        {
                            throw new Exception("Too big frame!");
                        }
                    }
                    else
                    {
                        // With no JPEG start before the boundary, the buffered bytes are dropped
                        // and collection restarts.
                        int jpegStart = ScanBytes(loadBuffer, JpegHeader, 0, boundaryIndex);
                        if (jpegStart == -1)
                        {
                            downloadedBytes = 0;
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }

                            continue;
                        }

                        // Bytes after the boundary belong to the next part and are carried over.
                        // Example: 20000 buffered, 8192 read, boundary at 24000 of length 12, so
                        // imageStart is 24012 and 28192 - 24012 = 4180 bytes move to showBuffer,
                        // which becomes loadBuffer after the swap.
                        int imageStart = boundaryIndex + boundaryLength;
                        if (imageStart < downloadedBytes + bytesRead)
                        {
                            downloadedBytes = bytesRead - (imageStart - downloadedBytes);
                            Buffer.BlockCopy(loadBuffer, imageStart, showBuffer, 0, downloadedBytes);
                        }
                        else
                        {
                            downloadedBytes = 0;
                        }

                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        byte[] buf = showBuffer;
                        showBuffer = loadBuffer;
                        loadBuffer = buf;

                        // The frame runs from the JPEG start up to the boundary, so any bytes
                        // between the image and the boundary are included.
                        int len = boundaryIndex - jpegStart;
                        var imageReserved = snapshot.ImageReserved;
                        // The reserved buffer is replaced only when too small, with 8192 bytes of
                        // slack so slightly larger later frames reuse it.
                        if (imageReserved is null || imageReserved.Length < len)
                        {
                            imageReserved = new byte[len + 8192];
                            snapshot.ImageReserved = imageReserved;
                        }
                        Buffer.BlockCopy(showBuffer, jpegStart, imageReserved, 0, len);
                        snapshot.ExchangeBuffers(len);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Frames are split by JPEG markers alone, so no Content-Type boundary is needed; the size
        /// limit, buffer swap and silent catch work as in PlaySingleAsync.
        /// </summary>
        public async Task PlaySingleByJpegMarkersAsync(Snapshot snapshot, CancellationToken token)
        {
            if (snapshot is null || snapshot.Cam is null || snapshot!.Cam.Host is null || snapshot.Cam.Password is null)
            {
                return;
            }

            CheckPassword(snapshot);

            string uri = snapshot.Cam.GetUri(MjpegApiMethod, CurrResolution, _settingsService.State.VideoRate);
            int downloadedBytes = 0;
            int stopLength = 1024*1024-1024*8;
            try
            {
                using var requestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
                var authToken = Encoding.ASCII.GetBytes(snapshot.Cam.Login + ":" + snapshot.Password);
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));
                using var responseMessage = await _httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, token);
                using var stream = await responseMessage.Content.ReadAsStreamAsync(token);
                using var ctr = token.Register(() =>
                {
                    stream.Close();
                });

                int bytesRead;
                while ((bytesRead = await stream.ReadAsync(loadBuffer, downloadedBytes, 8192, token)) > 0)
                {
                    // Returns the index of the D9 byte of the first end marker in the new chunk,
                    // or -1.
                    int jpegStop = ScanJpegStop(loadBuffer, downloadedBytes, bytesRead);
                    if (jpegStop == -1)
                    {
                        downloadedBytes += bytesRead;
                        if (downloadedBytes < stopLength)
                        {
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }
                        }
                        else
                        {
                            throw new Exception("Too big frame!");
                        }
                    }
                    else
                    {
                        // The start marker is searched from the beginning of the buffer up to the
                        // end marker.
                        int jpegStart = ScanJpegStart(loadBuffer, jpegStop);
                        if (jpegStart == -1)
                        {
                            downloadedBytes = 0;
                            if (token.IsCancellationRequested)
                            {
                                break;
                            }
                            continue;
                        }
                        
                        // Carry-over example: 10000 buffered, 8192 read, end marker at 15000, so
                        // imageStart is 15001 and 10000 + 8192 - 15001 = 3191 bytes are kept for
                        // the next frame.
                        int imageStart = jpegStop + 1;
                        if (imageStart < downloadedBytes + bytesRead)
                        {
                            downloadedBytes = downloadedBytes + bytesRead - imageStart;
                            Buffer.BlockCopy(loadBuffer, imageStart, showBuffer, 0, downloadedBytes);
                        }
                        else
                        {
                            downloadedBytes = 0;
                        }

                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        byte[] buf = showBuffer;
                        showBuffer = loadBuffer;
                        loadBuffer = buf;

                        // Both markers are included: start 0 and D9 at 15000 give 15001 bytes.
                        int len = jpegStop - jpegStart + 1;
                        var imageReserved = snapshot.ImageReserved;
                        if (imageReserved is null || imageReserved.Length < len)
                        {
                            imageReserved = new byte[len + 8192];
                            snapshot.ImageReserved = imageReserved;
                        }
                        Buffer.BlockCopy(showBuffer, jpegStart, imageReserved, 0, len);
                        snapshot.ExchangeBuffers(len);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Plain byte-by-byte search: returns the first i with start &lt;= i &lt; start + length -
        /// search.Length where every byte of search matches, else -1. Example: start 0, length 100,
        /// 12-byte pattern checks i from 0 to 87.
        /// </summary>
        private int ScanBytes(byte[] buffer, byte[] search, int start, int length)
        {
            int searchLength = search.Length;
            int scanEnd = start + length - searchLength;
            byte find0 = search[0];
            int findLen;
            for (int i = start; i < scanEnd; i++)
            {
                if (buffer[i] == find0)
                {
                    for (findLen = 1; findLen < searchLength; findLen++)
                    {
                        if (buffer[i + findLen] != search[findLen])
                        {
                            break;
                        }
                    }
                    if (findLen == searchLength)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the index of the FF of the first FF D8 pair lying fully within the first length
        /// bytes, or -1.
        /// </summary>
        private int ScanJpegStart(byte[] buffer, int length)
        {
            int scanEnd = length - 1;

            for (int i = 0; i < scanEnd; i++)
            {
                if (buffer[i] == 0xFF && buffer[i+1] == 0xD8)
                {
                    return i;
                }
            }
            return -1;
        }

        private int ScanJpegStop(byte[] buffer, int start, int length)
        {
            int scanEnd = start + length - 1;
            // Stepping back one byte finds a marker whose FF ended the previous chunk.
            if(start > 0)
            {
                start--;
            }
            for (int i = start; i < scanEnd; i++)
            {
                if (buffer[i] == 0xFF)
                {
                    // The pre-increment moves i onto the byte after FF, so a match returns the
                    // index of D9 itself.
                    if (buffer[++i] == 0xD9)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads exactly Content-Length bytes into the snapshot's reserved buffer in chunks of at
        /// most 8192 bytes.
        /// </summary>
        private async Task GetSnapshotBufferAsync(Snapshot snapshot, string uri, CancellationToken token)
        {
            byte[] imageBuffer = snapshot.ImageReserved;
            using var requestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
            var authToken = Encoding.ASCII.GetBytes(snapshot.Cam.Login + ":" + snapshot.Password);
            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));
            using var responseMessage = await _httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, token);
            int downloadedBytes = 0;
            // Without a Content-Length the total is 0, nothing is read, and ExchangeBuffers is not
            // called, so the snapshot keeps its previous image.
            int totalBytes = (int)responseMessage.Content.Headers.ContentLength.GetValueOrDefault();
            if (imageBuffer is null || imageBuffer.Length < totalBytes)
            {
                imageBuffer = new byte[totalBytes + 8192];
                snapshot.ImageReserved = imageBuffer;
            }
            using var stream = await responseMessage.Content.ReadAsStreamAsync();
            using var ctr = token.Register(() =>
            {
                stream.Close();
            });

            while (downloadedBytes < totalBytes)
            {
                int reqLength = totalBytes - downloadedBytes < 8192 ? totalBytes - downloadedBytes : 8192;
                int bytesRead = await stream.ReadAsync(imageBuffer, downloadedBytes, reqLength, token);

                // A stream ending early stops the loop; the bytes received so far are still handed
                // to the snapshot.
                if (bytesRead == 0)
                {
                    break;
                }

                downloadedBytes += bytesRead;
            }
            if (downloadedBytes > 0)
            {
                snapshot.ExchangeBuffers(downloadedBytes);
            }
        }

        /// <summary>
        /// Decrypts the camera password only on first use and stores it on the snapshot, so later
        /// requests skip decryption.
        /// </summary>
        private void CheckPassword(Snapshot snapshot)
        {
            if (snapshot.Password is null)
            {
                snapshot.Password = snapshot.Cam.Password.Decrypt();
            }
        }
    }
}
