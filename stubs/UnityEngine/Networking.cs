// Stand-in for UnityWebRequest as the plug-in uses it: audio clips read from file:// URIs.
// A sent request finishes at the start of the next frame (or once the host's Latency has
// passed), with Success and a decoded clip or with an error text.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError }

        private static readonly List<UnityWebRequest> inFlight = new();
        /// <summary>Host part: seconds a request takes before it finishes (a slow disk); 0 is the next frame.</summary>
        public static float Latency { get; set; }
        private UnityWebRequestAsyncOperation operation;
        private float sentAt;
        private bool disposed;
        internal AudioType audioType;
        internal AudioClip clip;

        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => operation?.isDone ?? false;

        internal UnityWebRequest(string url) { this.url = url; }

        /// <summary>
        /// Calling this a second time queues the request again with a fresh operation, whereas
        /// Unity throws InvalidOperationException when a request is sent twice.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            sentAt = Time.realtimeSinceStartup;
            inFlight.Add(this);
            return operation;
        }

        public void Abort()
        {
            if (operation == null || operation.isDone) return;
            inFlight.Remove(this);
            Finish(Result.ConnectionError, "Request aborted");
        }

        public void Dispose()
        {
            disposed = true;
            inFlight.Remove(this);
        }

        internal static void CompletePending()
        {
            foreach (var request in inFlight.ToArray())
            {
                if (Time.realtimeSinceStartup < request.sentAt + Latency) continue;
                inFlight.Remove(request);
                request.Load();
            }
        }

        /// <summary>
        /// Only the local path of the URI is read from disk; unlike Unity, an http or https URL is
        /// never fetched and, lacking a file at that path, ends as ConnectionError.
        /// </summary>
        private void Load()
        {
            string path;
            try { path = new Uri(url).LocalPath; }
            catch (UriFormatException e) { Finish(Result.ConnectionError, e.Message); return; }
            if (!File.Exists(path)) { Finish(Result.ConnectionError, "Cannot connect to destination host"); return; }
            try
            {
                clip = AudioClip.Decode(Path.GetFileNameWithoutExtension(path), File.ReadAllBytes(path), audioType);
                Finish(Result.Success, null);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                Finish(Result.DataProcessingError, "Error: Cannot create FMOD::Sound instance for clip \"" + path + "\" (" + e.Message + ")");
            }
        }

        private void Finish(Result outcome, string message)
        {
            result = outcome;
            error = message;
            operation.isDone = true;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri) { audioType = audioType };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest request)
        {
            if (request.result != UnityWebRequest.Result.Success) throw new InvalidOperationException(request.error);
            return request.clip;
        }
    }
}
