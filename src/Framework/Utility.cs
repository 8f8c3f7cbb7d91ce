using System;
using System.IO;
using System.Security.Cryptography;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Progress over a number of items. A subtracker stands for its parent's current item, which
    /// its own items divide; the status is the last finished item's.
    /// </summary>
    public class ProgressTracker
    {
        private readonly ProgressTracker parent;
        private ProgressTracker current;
        private int itemCount;
        private int finishedCount;
        private string status = string.Empty;

        public ProgressTracker()
        {
        }

        private ProgressTracker(ProgressTracker parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Called on the root tracker with the status and the percent (0 to 100) on every change.
        /// </summary>
        public Action<string, double> ProgressChangeCallback { get; set; }

        private ProgressTracker Root => parent == null ? this : parent.Root;

        private double Fraction => itemCount == 0 ? 0.0 : Math.Min(1.0, (finishedCount + (current?.Fraction ?? 0.0)) / itemCount);

        public void Init(int items)
        {
            lock (Root)
            {
                itemCount = items;
                finishedCount = 0;
            }
            Root.Changed();
        }

        public ProgressTracker CreateSubtracker()
        {
            lock (Root)
            {
                return current = new ProgressTracker(this);
            }
        }

        public void FinishedItem(string itemStatus = null)
        {
            lock (Root)
            {
                finishedCount++;
                current = null;
                for (var tracker = this; itemStatus != null && tracker != null; tracker = tracker.parent)
                    tracker.status = itemStatus;
            }
            Root.Changed();
        }

        public void GetProgress(ref string status, ref double percent)
        {
            lock (Root)
            {
                status = this.status;
                percent = 100.0 * Fraction;
            }
        }

        private void Changed()
        {
            string changedStatus = null;
            double percent = 0.0;
            GetProgress(ref changedStatus, ref percent);
            ProgressChangeCallback?.Invoke(changedStatus, percent);
        }
    }

    /// <summary>
    /// Several file names in one string, joined by '|', which no file name holds.
    /// </summary>
    public static class MultiFilenameHelpers
    {
        public static bool IsMultiFileEncodedString(string text)
        {
            return text != null && text.IndexOf('|') >= 0;
        }

        /// <summary>
        /// A name that is not encoded comes back alone.
        /// </summary>
        public static string[] DecodeMultipleFilenames(string text)
        {
            return text.Split('|');
        }
    }

    public static class CryptoHelpers
    {
        public static string CalculateMd5FileHash(string fileName)
        {
            using (var md5 = MD5.Create())
                return CalculateFileHash(md5, fileName);
        }

        public static string CalculateSha1FileHash(string fileName)
        {
            using (var sha1 = SHA1.Create())
                return CalculateFileHash(sha1, fileName);
        }

        private static string CalculateFileHash(HashAlgorithm algorithm, string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
