using System;
using System.Collections.Generic;
using System.IO;
using Selmevex.Core.Component.Caching.Interfaces.Manager;

namespace Selmevex.Core.Component.Caching.Interfaces.Manager
{
    public enum ECacheMode
    {
        None,
        Disk,
    }

    /// <summary>
    /// Raised when a document could not be saved to the cache.
    /// </summary>
    public class CacheErrorEventArgs : EventArgs
    {
    }
}

namespace Selmevex.Core.Component.Caching.Implementation.Manager
{
    /// <summary>
    /// Keeps copies of the documents that a run imports in a cache folder while the run lasts.
    /// </summary>
    public class CoreCacheManager
    {
        public static CoreCacheManager Instance { get; } = new CoreCacheManager();

        private readonly List<string> cachedDocuments = new List<string>();
        private ECacheMode cacheMode = ECacheMode.None;
        private string cacheFolder;

        public event EventHandler<CacheErrorEventArgs> CacheError;

        public bool SetCacheMode(ECacheMode mode)
        {
            cacheMode = mode;
            return true;
        }

        public ECacheMode GetCacheMode()
        {
            return cacheMode;
        }

        /// <summary>
        /// Creates the cache folder, under the temp path unless the path given is absolute; false
        /// when it can't be created.
        /// </summary>
        public bool SetCacheLocation(string folder, bool absolutePath)
        {
            try
            {
                cacheFolder = Directory.CreateDirectory(absolutePath ? folder : Path.Combine(Path.GetTempPath(), folder)).FullName;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Forgets the documents saved so far, and with deleteFiles deletes their copies; false when
        /// one could not be deleted.
        /// </summary>
        public bool ClearCacheDocuments(bool deleteFiles)
        {
            bool cleared = true;
            foreach (string file in cachedDocuments)
            {
                try
                {
                    if (deleteFiles)
                        File.Delete(file);
                }
                catch (Exception)
                {
                    cleared = false;
                }
            }
            cachedDocuments.Clear();
            return cleared;
        }

        /// <summary>
        /// Ends caching: with clearDocuments the copies still held are deleted first.
        /// </summary>
        public void Terminate(bool clearDocuments)
        {
            if (clearDocuments)
                ClearCacheDocuments(true);
            cacheMode = ECacheMode.None;
        }

        /// <summary>
        /// In disk mode, saves a copy of the document in the cache folder; a save that fails raises
        /// CacheError.
        /// </summary>
        internal void CacheDocument(string fileName)
        {
            if (cacheMode != ECacheMode.Disk)
                return;
            try
            {
                string copy = Path.Combine(cacheFolder, Path.GetFileName(fileName));
                File.Copy(fileName, copy, true);
                cachedDocuments.Add(copy);
            }
            catch (Exception)
            {
                CacheError?.Invoke(this, new CacheErrorEventArgs());
            }
        }
    }
}
