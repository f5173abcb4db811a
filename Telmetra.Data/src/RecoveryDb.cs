/*
 * Keeps an in-memory record of files to restore, the parts they are downloaded in, and block
 * records, all keyed by hash strings. One shared instance, created on first use, holds three
 * collections: files keyed by hash, a flat list of parts that point to their file through
 * FileHash, and block records. Parts are added once per Id and handed out one at a time by
 * NextPartToDownload, which marks each one Receiving. Their BytesReceived values are summed to
 * give progress per file and overall, and the statistics methods count items per ItemState.
 * DestroyDb drops the instance, so the next SharedDb access starts with empty collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using Newtonsoft.Json;
using Telmetra.Data.Api;

namespace Telmetra.Data
{
    public class RecoveryDb
    {
        #region Private static data
        private static RecoveryDb _sharedDb;
        #endregion

        #region Properties

        public static RecoveryDb SharedDb
        {
            get
            {
                // The instance is built on first access and again on the first access after
                // DestroyDb.
                if (_sharedDb == null)
                {
                    _sharedDb = new RecoveryDb();
                }
                return _sharedDb;
            }
        }

        public static void DestroyDb()
        {
            // Only the static reference is cleared, so code still holding the old instance keeps
            // its data, while RestoreFile.ReceivedSize starts reading the new, empty one.
            _sharedDb = null;
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Being private, this constructor leaves SharedDb as the only way to get an instance.
        /// </summary>
        private RecoveryDb() 
        {
            RestoreFiles = new Dictionary<string, RestoreFile>();
            FileParts = new List<FilePart>();
            FileSecHashes = new Dictionary<string, SecBlockInfo>();
        }

        #endregion

        #region Properties

        public Dictionary<string, RestoreFile> RestoreFiles { get; private set; }
        public List<FilePart> FileParts { get; private set; }
        public Dictionary<string, SecBlockInfo> FileSecHashes { get; private set; }

        #endregion


        /// <summary>
        /// A second call with the same hash replaces the earlier record instead of failing.
        /// </summary>
        public void AddSecRecord(string secHash, string ty, int size, long position)
        {
            var secInfo = new SecBlockInfo();
            secInfo.Position = position;
            secInfo.Size = size;
            secInfo.Type = ty;
            FileSecHashes[secHash] = secInfo;
        }

        public SecBlockInfo GetSecRecord(byte[] secHash)
        {
            // The lookup only succeeds if AddSecRecord stored the key in the same string form that
            // HexString.ToString produces.
            var hash = HexString.ToString(secHash);
            return GetSecRecord(hash);
        }

        public SecBlockInfo GetSecRecord(string hash)
        {
            // An unknown hash gives null rather than an exception, so callers must check the
            // result.
            if (!FileSecHashes.ContainsKey(hash)) {
                return null;
            }
            return FileSecHashes[hash];
        }

        public List<String> GetAllFileHashes()
        {
            return RestoreFiles.Keys.ToList();
        }

        public RestoreFile AddFile(String sh, long fileSize)
        {
            // Adding a file is idempotent: AddFile("a", 100) followed by AddFile("a", 200) returns
            // the same object, and its Size stays 100.
            if (RestoreFiles.ContainsKey(sh))
            {
                return RestoreFiles[sh];
            }
            var file = new RestoreFile(sh, fileSize);
            RestoreFiles[sh] = file;
            return file;
        }

        public RestoreFile GetFileByHash(string hash)
        {
            if (!RestoreFiles.ContainsKey(hash))
            {
                return null;
            }
            return RestoreFiles[hash];
        }

        public List<RestoreFile> GetReadyToCopyFiles()
        {
            try
            {
                // Only files whose State is Received are picked; any exception during the scan
                // yields an empty list instead of propagating.
                var files = RestoreFiles.Values.Where(f => f.State == ItemState.Received).ToList();
                return files;
            }
            catch (Exception)
            {
                return new List<RestoreFile>();
            }
        }

        public ItemStats GetFileStats()
        {
            // Each count is its own parallel pass over the dictionary, and Total is simply the
            // entry count.
            var stats = new ItemStats()
            {
                Total = RestoreFiles.Count,
                Copied = RestoreFiles.AsParallel().Where(x => x.Value.State == ItemState.Copied).Count(),
                Faulty = RestoreFiles.AsParallel().Where(x => x.Value.State == ItemState.Faulty).Count(),
                Received = RestoreFiles.AsParallel().Where(x => x.Value.State == ItemState.Received).Count(),
                Receiving = RestoreFiles.AsParallel().Where(x => x.Value.State == ItemState.Receiving).Count(),
                Remaining = RestoreFiles.AsParallel().Where(x => x.Value.State == ItemState.None).Count()
            };
            return stats;
        }

        public int GetFilesRemaining()
        {
            int total = RestoreFiles.AsParallel().Where(x => x.Value.State == ItemState.None).Count();
            return total;
        }

        public long GetFileReceivedSize(string hash)
        {
            // A hash with no parts sums to zero.
            var receivedSize = FileParts.AsParallel().Where(x => x.FileHash == hash).Sum(x => x.BytesReceived);
            return receivedSize;
        }

        public bool HaveAllFilePartsReceived(string hash)
        {
            var parts = GetFileParts(hash);
            // A single part must itself be Received. An empty list falls through to the count
            // below, which finds zero remaining, so a hash with no parts reports true.
            if (parts.Count == 1)
            {
                return parts[0].State == ItemState.Received;
            }
            var remaining = parts.Where(n => n.State != ItemState.Received).Count();
            return (remaining == 0);
        }

        public bool DoesPartExist(long partId)
        {
            int count = FileParts.Where(x => x.Id == partId).Count();
            return (count > 0);
        }

        public bool AddPart(Telmetra.Data.Api.FilePart part, string fileName)
        {
            // A duplicate Id is rejected with false and leaves the existing part untouched. A new
            // part starts in None with zero bytes received and zero download tries.
            if (DoesPartExist(part.Id))
            {
                return false;
            }

            var rp = new FilePart();
            rp.Id = part.Id;
            rp.FileHash = part.Hash;
            rp.PartNumber = part.Part;
            rp.Size = part.Size;
            rp.State = ItemState.None;
            rp.BytesReceived = 0;
            rp.DownloadTries = 0;
            rp.DownloadName = fileName;
            
            // This locks the same list object that GetFileParts and NextPartToDownload lock.
            lock (FileParts)
            {
                FileParts.Add(rp);
            }
            return true;
        }

        public FilePart GetPartById(long partId)
        {
            // Returns the first part with this Id, or null if there is none.
            var part = FileParts.Where(x => x.Id == partId).FirstOrDefault();
            return part;
        }

        public List<FilePart> GetFileParts(String hash)
        {
            lock (FileParts)
            {
                var parts = FileParts.AsParallel().Where(p => p.FileHash == hash).ToList();
                return parts;
            }
        }

        public ItemStats GetPartStats()
        {
            var stats = new ItemStats()
            {
                Total = FileParts.Count,
                Copied = FileParts.AsParallel().Where(x => x.State == ItemState.Copied).Count(),
                Faulty = FileParts.AsParallel().Where(x => x.State == ItemState.Faulty).Count(),
                Received = FileParts.AsParallel().Where(x => x.State == ItemState.Received).Count(),
                Receiving = FileParts.AsParallel().Where(x => x.State == ItemState.Receiving).Count(),
                Remaining = FileParts.AsParallel().Where(x => x.State == ItemState.None).Count()
            };
            return stats;
        }

        /// <summary>
        /// Next part to download
        /// </summary>
        public FilePart NextPartToDownload
        {
            get
            {
                // Choosing the part and switching it to Receiving happen under one lock, so
                // callers taking the lock in turn get different parts. Reading the property
                // therefore changes state.
                lock (FileParts)
                {
                    // Parts are handed out in the order they were added. The result is null once
                    // no part is left in None.
                    var file = FileParts.Where(x => x.State == ItemState.None).FirstOrDefault();
                    if (file != null)
                    {
                        // BytesReceived is reset so progress for this download starts from zero.
                        file.BytesReceived = 0;
                        file.State = ItemState.Receiving;
                    }
                    return file;
                }
            }
        }

        public long SizeReceived()
        {
            // Sums across every part of every file, whatever its state.
            var size = FileParts.AsParallel().Sum(x => x.BytesReceived);
            return size;
        }
    }

    /// <summary>
    /// One file to restore, identified by hash. Its State starts as None and is changed only
    /// through the public setter.
    /// </summary>
    public class RestoreFile
    {
        public RestoreFile(String hash, long fileSize)
        {
            Hash = hash;
            Size = fileSize;
            State = ItemState.None;
        }

        public string Hash { get; set; }
        public long Size { get; set; }
        public ItemState State { get; set; }

        /// <summary>
        /// Computed on every read by summing the parts in the shared instance, so it always
        /// reflects that instance and not a copy. After DestroyDb it reads from a fresh, empty
        /// instance and returns zero.
        /// </summary>
        public long ReceivedSize
        {
            get
            {
                return RecoveryDb.SharedDb.GetFileReceivedSize(Hash);
            }
        }
    }

    /// <summary>
    /// Holds the position, size and type string that AddSecRecord stores under a hash.
    /// </summary>
    public class SecBlockInfo
    {
        public string Type { get; set; }
        public int Size { get; set; }
        public long Position { get; set; }

    }

    public class StringDictionary
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
