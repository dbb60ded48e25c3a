/*
 * Wraps Azure Blob Storage operations for one storage account behind a lazily created shared
 * instance. Its single BlobServiceClient is built from an environment variable, or from a fallback
 * constant. Each public method resolves a container client and a blob client by name on every
 * call, then uploads, downloads, copies, moves, deletes, lists or inspects blobs through them.
 * Most methods catch exceptions and signal failure with a false, zero or null return, often with a
 * trace line, so callers must check return values. Download methods report cumulative progress
 * through a ProgressEventArg callback after each buffered read.
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Azure.Storage.Sas;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelleRio.CloudService.Azure.CloudServices
{
    /// <summary>
    /// Every operation goes through the one client in _BlobServiceClient, and no method keeps state
    /// between calls, so the methods have no required calling order.
    /// </summary>
    public class ElleRelCloudServiceManagerV2
    {
        /// <summary>
        /// Read only when the AZURE_STORAGE_CONNECTION_STRING environment variable is unset;
        /// whenever that variable has a value, it wins.
        /// </summary>
        private const string _blobconnectionstring = "DefaultEndpointsProtocol=https;AccountName=<account-name>;AccountKey=<account-key>;EndpointSuffix=core.windows.net";

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs this factory once, on the first read of Instance,
        /// even if several threads read it at the same moment. The constructor stays public, so
        /// other code can still create separate instances, each with its own client.
        /// </summary>
        private static readonly Lazy<ElleRelCloudServiceManagerV2> instanceHolder = new Lazy<ElleRelCloudServiceManagerV2>(
             () => { return new ElleRelCloudServiceManagerV2(); });
        public static ElleRelCloudServiceManagerV2 Instance
        {
            get
            {
                return instanceHolder.Value;
            }
        }

        private BlobServiceClient _BlobServiceClient;

        /// <summary>
        /// The connection string is read once, here. Changing the environment variable later does
        /// not affect an instance that already exists, including the shared one.
        /// </summary>
        public ElleRelCloudServiceManagerV2()
        {
            _BlobServiceClient = new BlobServiceClient(Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING") ?? _blobconnectionstring);
        }

        /// <summary>
        /// Copy Blob
        /// </summary>
        /// <param name="blobcontainer"></param>
        /// <param name="srcblob"></param>
        /// <param name="desblob"></param>
        /// <returns></returns>
        public async Task<bool> CopyBlobAsync(string blobcontainer, string srcblob, string desblob)
        {
            // Copies within one container. It returns false when the source is missing or the
            // service answers with a RequestFailedException; exceptions of any other type reach
            // the caller. WaitForCompletionAsync polls until the service reports the copy has
            // ended, so the properties read afterwards describe a finished copy rather than a
            // pending one.
            try
            {
                var container = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var sourceBlob = container.GetBlobClient(srcblob);

                // The existence check and the copy are separate requests. If the source is deleted
                // between them, the copy throws a RequestFailedException and the method returns
                // false.
                if (await sourceBlob.ExistsAsync())
                {

                    var destBlob = container.GetBlobClient(desblob);
                    // The service copies server-side from the source URI, so the blob's bytes
                    // never pass through this process.
                    var copyOperation = await destBlob.StartCopyFromUriAsync(sourceBlob.Uri);
                    await copyOperation.WaitForCompletionAsync();
                    var copy = (await destBlob.GetPropertiesAsync()).Value;
                    Console.WriteLine($"Copy status: {copy.CopyStatus}");
                    Console.WriteLine($"Copy progress: {copy.CopyProgress}");
                    Console.WriteLine($"Completion time: {copy.CopyCompletedOn}");
                    Console.WriteLine($"Total bytes: {copy.ContentLength}");
                    return true;
                }
                else
                {
                    Trace.WriteLine("Not found  = " + srcblob);
                }
            }
            catch (RequestFailedException ex)
            {
                Console.WriteLine(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Follows the same flow as the single-container overload, but resolves source and
        /// destination in two containers, so a blob can be relocated and renamed in one call. A
        /// destination container that does not exist makes the copy request fail, which returns
        /// false.
        /// </summary>
        public async Task<bool> CopyBlobAsync(string srcblobcontainer, string desblobcontainer, string srcblob, string desblob)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(srcblobcontainer);
                var descontainer = _BlobServiceClient.GetBlobContainerClient(desblobcontainer);
                var sourceBlob = s.GetBlobClient(srcblob);

                if (await sourceBlob.ExistsAsync())
                {
                    var destinationBlob = descontainer.GetBlobClient(desblob);
                    var copyOperation = await destinationBlob.StartCopyFromUriAsync(sourceBlob.Uri);
                    await copyOperation.WaitForCompletionAsync();
                    var copy = (await destinationBlob.GetPropertiesAsync()).Value;
                    Console.WriteLine($"Copy status: {copy.CopyStatus}");
                    Console.WriteLine($"Copy progress: {copy.CopyProgress}");
                    Console.WriteLine($"Completion time: {copy.CopyCompletedOn}");
                    Console.WriteLine($"Total bytes: {copy.ContentLength}");
                    return true;

                }
                else
                {
                    Trace.WriteLine("Not found  = " + srcblob);
                }
            }
            catch (RequestFailedException ex)
            {
                Console.WriteLine(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Get Blob MetaData
        /// </summary>
        /// <param name="refname"></param>
        /// <param name="blobcontainer"></param>
        /// <returns></returns>
        public async Task<IDictionary<string, string>> GetBlobMetadata(string refname, string blobcontainer)
        {
            // Reads the blob's user metadata with one properties request. A missing blob, a
            // missing container or any other exception is traced and becomes null. So null means
            // the metadata could not be read, while an empty dictionary means the blob exists
            // without metadata.
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blobclient = s.GetBlobClient(refname);
                var properties = await blobclient.GetPropertiesAsync();
                return properties.Value.Metadata;
            }
            catch (Exception e)
            {
                Trace.WriteLine("GetBlobMetadata = " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Get File Size
        /// </summary>
        /// <param name="refname"></param>
        /// <param name="blobcontainer"></param>
        /// <returns></returns>
        public async Task<long> GetBlobFileSize(string refname, string blobcontainer)
        {
            // Returns ContentLength in bytes when the blob exists. A missing blob and any
            // swallowed error also give 0, the same value a zero-length blob gives, so 0 alone
            // does not prove the blob is absent.
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);
                if (await blob.ExistsAsync())
                {
                    var properties = await blob.GetPropertiesAsync();
                    return properties.Value.ContentLength;
                }
            }
            catch (Exception)
            {
            }

            return 0;
        }

        /// <summary>
        /// Uses the same existence-then-properties pattern as the size lookups but returns the
        /// whole BlobProperties. The result is null when the blob is missing or a request fails.
        /// </summary>
        public async Task<BlobProperties> GetBlobProperties(string refname, string blobcontainer)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);
                if (await blob.ExistsAsync())
                {
                    var properties = await blob.GetPropertiesAsync();
                    return properties.Value;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Behaves exactly like GetBlobFileSize: the size in bytes, or 0 for a missing, failing or
        /// empty blob.
        /// </summary>
        public async Task<long> GetBlobFileSizeAsync(string refname, string blobcontainer)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);
                if (await blob.ExistsAsync())
                {
                    var properties = await blob.GetPropertiesAsync();
                    return properties.Value.ContentLength;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Blocking twin of the size lookup. Exists and GetProperties run synchronously, so the
        /// calling thread waits through both round trips.
        /// </summary>
        public long GetBlobFileSizeNoAsync(string refname, string blobcontainer)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);
                if (blob.Exists())
                {
                    var properties = blob.GetProperties();
                    return properties.Value.ContentLength;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Signs a blob-scoped service SAS (Resource "b") locally, without calling the service.
        /// Signing is possible only when the client holds a shared-key credential, which
        /// CanGenerateSasUri reports. Without that credential the method returns null instead of a
        /// URI.
        /// </summary>
        private static Uri GetServiceSasUriForBlob(BlobClient blobClient, string storedPolicyName = null)
        {
            // Check whether this BlobClient object has been authorized with Shared Key.
            if (blobClient.CanGenerateSasUri)
            {
                // Create a SAS token that's valid for ten hours.
                BlobSasBuilder sasBuilder = new BlobSasBuilder
                {
                    BlobContainerName = blobClient.GetParentBlobContainerClient().Name,
                    BlobName = blobClient.Name,
                    Resource = "b"
                };

                // A null policy name selects an ad-hoc token that carries its own expiry and Read
                // permission. A policy name sets only Identifier, so the expiry and permissions
                // come from the container's stored access policy of that name.
                if (storedPolicyName == null)
                {
                    // The expiry is computed from the current UTC time. For example, a token
                    // generated at 08:00 UTC stops working at 18:00 UTC.
                    sasBuilder.ExpiresOn = DateTimeOffset.UtcNow.AddHours(10);
                    sasBuilder.SetPermissions(BlobSasPermissions.Read);
                }
                else
                {
                    sasBuilder.Identifier = storedPolicyName;
                }

                return blobClient.GenerateSasUri(sasBuilder);
            }
            else
            {
                // Client object is not authorized via Shared Key
                return null;
            }
        }

        /// <summary>
        /// Public entry point. It always requests an ad-hoc read token with no stored policy, and
        /// returns null when the service client lacks a shared-key credential.
        /// </summary>
        public Uri GetServiceSasUriForBlob(string refname, string conatinername)
        {
            return GetServiceSasUriForBlob(_BlobServiceClient.GetBlobContainerClient(conatinername).GetBlobClient(refname));
        }

        /// <summary>
        /// Produces a read-only URI that expires 60 minutes after the call. For example, one
        /// generated at 09:15 UTC stops working at 10:15 UTC.
        /// </summary>
        private static Uri GetSharedAccessUri(BlobClient blob, BlobContainerClient container)
        {
            DateTimeOffset expiryTime = DateTimeOffset.UtcNow.AddMinutes(60);
            var sasBlobUri = blob.GenerateSasUri(BlobSasPermissions.Read, expiryTime);
            return sasBlobUri;
        }

        /// <summary>
        /// Moves a blob to another container under the same name. Any exception gives false,
        /// including one from the delete after a finished copy. In that case the blob exists in
        /// both containers, so a false result does not mean nothing changed.
        /// </summary>
        public async Task<bool> MoveBlob(string refname, string srcblobcontainer, string desblobcontainer)
        {
            try
            {
                var scontainer = _BlobServiceClient.GetBlobContainerClient(srcblobcontainer);
                var sourceBlob = scontainer.GetBlobClient(refname);

                var descontainer = _BlobServiceClient.GetBlobContainerClient(desblobcontainer);

                var destinationBlob = descontainer.GetBlobClient(refname);
                // This waits until the copy has ended, then deletes the source blob.
                // The destination keeps the source's name.
                var copyOperation = await destinationBlob.StartCopyFromUriAsync(sourceBlob.Uri);
                await copyOperation.WaitForCompletionAsync();
                await sourceBlob.DeleteAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Treats a successful properties fetch as proof of existence and any exception as absence.
        /// A missing blob makes GetProperties throw, but so do network or authorization failures,
        /// which also read as false.
        /// </summary>
        public bool IsFileOnBolb(string refname, string blobcontainer)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blobclient = s.GetBlobClient(refname);
                blobclient.GetProperties();
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Relies on the service's Exists check. Errors are swallowed and reported as false, the
        /// same as a missing blob.
        /// </summary>
        public async Task<bool> IsBolbExistsAsync(string refname, string blobcontainer)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blobclient = s.GetBlobClient(refname);
                if (await blobclient.ExistsAsync())
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Get File MetaData
        /// </summary>
        /// <param name="refname"></param>
        /// <param name="blobcontainer"></param>
        /// <returns></returns>
        public IDictionary<string, string> GetFileMetaData(string refname, string blobcontainer)
        {
            // Synchronous metadata read. Unlike GetBlobMetadata, it writes no trace line and
            // returns null for a missing blob or any failure.
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blobclient = s.GetBlobClient(refname);
                var properties = blobclient.GetProperties();
                return properties.Value.Metadata;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Get File MetaData
        /// </summary>
        /// <param name="refname"></param>
        /// <param name="blobcontainer"></param>
        /// <returns></returns>
        public async Task<IDictionary<string, string>> GetFileMetaDataAsync(string refname, string blobcontainer)
        {
            // Asynchronous twin of GetFileMetaData with the same null-on-failure contract.
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blobclient = s.GetBlobClient(refname);
                var properties = await blobclient.GetPropertiesAsync();
                return properties.Value.Metadata;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Create Bolb Container
        /// </summary>
        /// <param name="blobcontainer"></param>
        public void CreateBolbContainerIfNotExist(string blobcontainer)
        {
            try
            {
                // Creating a container that already exists throws. Swallowing only that exception gives
                // the "if not exist" behavior; every other failure reaches the caller.
                _BlobServiceClient.CreateBlobContainer(blobcontainer);
            }
            catch (RequestFailedException e) when (e.ErrorCode == BlobErrorCode.ContainerAlreadyExists)
            {
            }
        }

        /// <summary>
        /// Uses the same exception filter as the synchronous version: only ContainerAlreadyExists
        /// is swallowed, and every other failure reaches the caller.
        /// </summary>
        public async Task CreateBolbContainerIfNotExistAsync(string blobcontainer)
        {
            try
            {
                await _BlobServiceClient.CreateBlobContainerAsync(blobcontainer);
            }
            catch (RequestFailedException e) when (e.ErrorCode == BlobErrorCode.ContainerAlreadyExists)
            {
            }
        }
        
        public List<BlobFileInfo> GetContainerFileList(string blobcontainer)
        {
            // The list is created before the try block. If listing fails, the caller gets the
            // entries gathered before the error, possibly none, but never null.
            var ret = new List<BlobFileInfo>();
            try
            {
                var blobc = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                // Requesting BlobTraits.Metadata makes each listing page carry the blobs' user
                // metadata, so no per-blob request is needed. GetBlobs fetches further pages
                // lazily as the foreach advances.
                var files = blobc.GetBlobs(new GetBlobsOptions { Traits = BlobTraits.Metadata });
                foreach (var f in files)
                {
                    var fileInfo = new BlobFileInfo
                    {
                        BlobName = f.Name
                    };

                    try
                    {
                        // The indexer throws KeyNotFoundException when a blob has no contentmd5
                        // entry. The empty catch keeps that blob in the list with MD5Checksum left
                        // null. The value comes from user metadata, not from the blob's
                        // Content-MD5 property.
                        fileInfo.MD5Checksum = f.Metadata == null ? null : f.Metadata["contentmd5"];
                    }
                    catch
                    {
                    }

                    ret.Add(fileInfo);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Error in GetContainerFileList: {ex.Message}");
            }
            return ret;
        }

        public async Task<List<BlobFileInfo>> GetContainerFileListAsync(string blobcontainer)
        {
            var ret = new List<BlobFileInfo>();
            try
            {
                var container = _BlobServiceClient.GetBlobContainerClient(blobcontainer);

                // This listing requests no metadata, so every blob costs one extra properties
                // request. A container holding 500 blobs therefore makes 500 additional round
                // trips.
                await foreach (BlobItem blobItem in container.GetBlobsAsync())
                {
                    var fileInfo = new BlobFileInfo
                    {
                        BlobName = blobItem.Name
                    };

                    var blobdata = await container.GetBlobClient(blobItem.Name).GetPropertiesAsync();

                    try
                    {
                        // Follows the same rule as the synchronous list: a missing contentmd5 key
                        // leaves MD5Checksum null and the blob is still added.
                        fileInfo.MD5Checksum = blobdata.Value.Metadata == null ? null : blobdata.Value.Metadata["contentmd5"];
                    }
                    catch
                    {
                    }
                    // Writes every metadata pair to the trace as "key, value", one line per entry.
                    foreach (var md in blobdata.Value.Metadata)
                    {
                        Trace.WriteLine($"{md.Key}, {md.Value}");
                    }
                    ret.Add(fileInfo);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Error in GetContainerFileListAsync: {ex.Message}");
            }

            return ret;
        }

        /// <summary>
        /// Generate String to Stream
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static Stream GenerateStreamFromString(string s)
        {
            // Encodes the string with StreamWriter's default encoding, UTF-8 without a byte-order
            // mark. The writer is flushed but not disposed, because disposing it would also close
            // the MemoryStream. Position is reset to 0 so a reader starts at the first byte rather
            // than at the end. The caller owns and disposes the returned stream.
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Upload String to Container
        /// </summary>
        /// <param name="content"></param>
        /// <param name="refname"></param>
        /// <param name="blobcontainer"></param>
        /// <param name="progressHandler"></param>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public bool UploadStringToContainer(string content, string refname, string blobcontainer, IProgress<long> progressHandler, IDictionary<string, string> metadata = null)
        {
            // Null or empty content uploads nothing and returns false, leaving any existing blob
            // untouched. Metadata is written in a second request after the upload. If that request
            // fails, the content is already stored but the method still returns false.
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);

                if (!string.IsNullOrEmpty(content))
                {
                    using (var stream = GenerateStreamFromString(content))
                    {
                        blob.Upload(stream, null, null, null, progressHandler);
                    }

                    if (metadata != null)
                    {
                        // SetMetadata replaces the blob's whole user-metadata set with this
                        // dictionary; it does not merge with existing entries.
                        blob.SetMetadata(metadata);
                    }
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Asynchronous twin of UploadStringToContainer with the same empty-content and two-request
        /// metadata rules.
        /// </summary>
        public async Task<bool> UploadStringToContainerAsync(string content, string refname, string blobcontainer, IProgress<long> progressHandler, IDictionary<string, string> metadata = null)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);

                if (!string.IsNullOrEmpty(content))
                {
                    using (var stream = GenerateStreamFromString(content))
                    {
                        await blob.UploadAsync(stream, null, null, null, progressHandler);
                    }

                    if (metadata != null)
                    {
                        await blob.SetMetadataAsync(metadata);
                    }
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Upload File to Container
        /// </summary>
        /// <param name="file"></param>
        /// <param name="refname"></param>
        /// <param name="blobcontainer"></param>
        /// <param name="progressHandler"></param>
        /// <param name="metadata"></param>
        /// <returns></returns>
        public bool UploadFileToContainer(string file, string refname, string blobcontainer, IProgress<long> progressHandler, IDictionary<string, string> metadata = null, string contenttype = null)
        {
            // This upload has no try/catch. A missing file returns false, but errors from opening
            // the file or from the service reach the caller as exceptions. A non-empty contenttype
            // is sent as the blob's Content-Type header; otherwise no headers are passed.
            var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
            var blob = s.GetBlobClient(refname);
            if (File.Exists(file))
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    if (!string.IsNullOrEmpty(contenttype))
                    {                        
                        blob.Upload(stream, new BlobHttpHeaders() { ContentType = contenttype }, null, null, progressHandler);
                    }
                    else
                    {
                        blob.Upload(stream, null, null, null, progressHandler);
                    }
                }
                // The using block has already disposed the file stream, so the local file is
                // released before the metadata request runs.
                if (metadata != null)
                {
                    blob.SetMetadata(metadata);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uploads the stream, then optionally replaces the blob's metadata in a second request. A
        /// failure in either step is traced and returned as false. The caller keeps ownership of
        /// the stream, since nothing here disposes it.
        /// </summary>
        public bool UploadMemoryStreamToContainer(MemoryStream ms, string refname, string blobcontainer, IProgress<long> progressHandler, IDictionary<string, string> metadata = null)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);

                blob.Upload(ms, null, null, null, progressHandler);

                if (metadata != null)
                {
                    blob.SetMetadata(metadata);
                }

                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("UploadMemoryStreamToContainer Error = " + e.Message);
                return false;
            }
        }

        public async Task<bool> UploadMemoryStreamToContainerAsync(MemoryStream ms, string refname, string blobcontainer, IProgress<long> progressHandler, IDictionary<string, string> metadata = null)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);

                // The upload is awaited, but the metadata step that follows uses the synchronous
                // SetMetadata call.
                await blob.UploadAsync(ms, null, null, null, progressHandler);

                if (metadata != null)
                {
                    blob.SetMetadata(metadata);
                }

                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("UploadMemoryStreamToContainer Error = " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Works like the MemoryStream upload but accepts any readable Stream, with progress and
        /// metadata both optional. The stream is not disposed here.
        /// </summary>
        public bool UploadStreamToContainer(Stream ms, string refname, string blobcontainer, IProgress<long> progressHandler = null, IDictionary<string, string> metadata = null)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);

                blob.Upload(ms, null, null, null, progressHandler);

                if (metadata != null)
                {
                    blob.SetMetadata(metadata);
                }

                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("UploadStreamToContainer Error = " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Async twin of UploadStreamToContainer. As in the MemoryStream variant, metadata is
        /// written with the synchronous call after the awaited upload.
        /// </summary>
        public async Task<bool> UploadStreamToContainerAsync(Stream ms, string refname, string blobcontainer, IProgress<long> progressHandler = null, IDictionary<string, string> metadata = null)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);

                await blob.UploadAsync(ms, null, null, null, progressHandler);

                if (metadata != null)
                {
                    blob.SetMetadata(metadata);
                }

                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("UploadStreamToContainer Error = " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The token reaches only the upload; the metadata request runs without it. A cancellation
        /// surfaces as an exception, which is traced and returned as false. The positional nulls
        /// and default leave headers, metadata, conditions, access tier and transfer options at
        /// their defaults.
        /// </summary>
        public async Task<bool> UploadFileToContainerAsync(string file, string refname, string blobcontainer, IProgress<long> progressHandler, IDictionary<string, string> metadata = null, CancellationToken cancellationToken=default)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);
                if (File.Exists(file))
                {
                    using (FileStream stream = File.OpenRead(file))
                    {
                        await blob.UploadAsync(stream, null, null, null, progressHandler, null, default, cancellationToken);
                    }
                    if (metadata != null)
                    {
                        await blob.SetMetadataAsync(metadata);
                    }
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                Trace.Write($"UploadFileToContainerAsync = {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Downloads the whole blob into memory and decodes it as text. The container is created if
        /// missing before the existence check, so a call against an unknown container leaves an
        /// empty container behind and returns null. A null result covers both a missing blob and a
        /// traced failure.
        /// </summary>
        public string DownloadToStringFromContainer(string refname, string blobcontainer, Action<ProgressEventArg> action)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                s.CreateIfNotExists();

                var blob = s.GetBlobClient(refname);

                if (blob.Exists())
                {
                    using var blobToDownload = blob.Download().Value;

                    var outputStream = new MemoryStream();

                    // Each Read asks for up to 8,192,000 bytes but may return fewer, and the loop
                    // ends only when Read returns 0. Progress is cumulative: if a 20,000,000-byte
                    // blob arrived in full buffers, the callback would see 8,192,000, then
                    // 16,384,000, then 20,000,000, each with TotalByte 20,000,000.
                    var downloadBuffer = new Byte[8192000];
                    int bytesRead;
                    int totalBytesDownloaded = 0;
                    while ((bytesRead = blobToDownload.Content.Read(downloadBuffer, 0, downloadBuffer.Length)) != 0)
                    {
                        outputStream.Write(downloadBuffer, 0, bytesRead);
                        totalBytesDownloaded += bytesRead;
                        if (action != null)
                        {
                            action(new ProgressEventArg()
                            {
                                TransferByte = totalBytesDownloaded,
                                TotalByte = blobToDownload.ContentLength,
                            });
                        }
                    }

                    Trace.WriteLine($"DownloadToStringFromContainer={outputStream.Length}");

                    string result = null;

                    outputStream.Position = 0;
                    // StreamReader decodes as UTF-8 unless a byte-order mark says otherwise.
                    // Disposing the reader also disposes outputStream.
                    using (StreamReader reader = new StreamReader(outputStream))
                    {
                        result = reader.ReadToEnd();
                    }

                    return result;
                }
                return null;
            }
            catch (Exception e)
            {
                Trace.WriteLine($"DownloadToStringFromContainer={e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Asynchronous twin of the string download with the same rules, including synchronous
        /// container creation before the existence check.
        /// </summary>
        public async Task<string> DownloadToStringFromContainerAsync(string refname, string blobcontainer, Action<ProgressEventArg> action)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                s.CreateIfNotExists();

                var blob = s.GetBlobClient(refname);

                if (await blob.ExistsAsync())
                {
                    using var blobToDownload = (await blob.DownloadAsync()).Value;

                    var outputStream = new MemoryStream();

                    var downloadBuffer = new Byte[8192000];
                    int bytesRead;
                    int totalBytesDownloaded = 0;
                    while ((bytesRead = await blobToDownload.Content.ReadAsync(downloadBuffer, 0, downloadBuffer.Length)) != 0)
                    {
                        outputStream.Write(downloadBuffer, 0, bytesRead);
                        totalBytesDownloaded += bytesRead;
                        if (action != null)
                        {
                            action(new ProgressEventArg()
                            {
                                TransferByte = totalBytesDownloaded,
                                TotalByte = blobToDownload.ContentLength,
                            });
                        }
                    }

                    string result = null;

                    outputStream.Position = 0;
                    using (StreamReader reader = new StreamReader(outputStream))
                    {
                        result = reader.ReadToEnd();
                    }

                    return result;
                }
                return null;
            }
            catch (Exception e)
            {
                Trace.WriteLine($"DownloadToStringFromContainerAsync={e.Message}");
                return null;

            }
        }

        /// <summary>
        /// Streams the blob to a local file with 8,192,000-byte reads, creating the container first
        /// as the string download does. File.Create overwrites an existing file. If an error occurs
        /// mid-download, the method returns false and the partly written file stays on disk.
        /// </summary>
        public bool DownloadFileFromContainer(string file, string refname, string blobcontainer, Action<ProgressEventArg> action)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                s.CreateIfNotExists();

                var blob = s.GetBlobClient(refname);

                if (blob.Exists())
                {
                    using var blobToDownload = blob.Download().Value;

                    var downloadBuffer = new Byte[8192000];
                    int bytesRead;
                    int totalBytesDownloaded = 0;
                    using (var fs = File.Create(file))
                    {
                        while ((bytesRead = blobToDownload.Content.Read(downloadBuffer, 0, downloadBuffer.Length)) != 0)
                        {
                            fs.Write(downloadBuffer, 0, bytesRead);
                            totalBytesDownloaded += bytesRead;
                            if (action != null)
                            {
                                action(new ProgressEventArg()
                                {
                                    TransferByte = totalBytesDownloaded,
                                    TotalByte = blobToDownload.ContentLength,
                                });
                            }
                        }
                    }
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the same buffered read loop into a MemoryStream, with the same container creation
        /// and progress reports. The result is only a boolean: true once Read returns 0.
        /// </summary>
        public bool DownloadToMemoryStreamFileFromContainer(string file, string refname, string blobcontainer, Action<ProgressEventArg> action)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                s.CreateIfNotExists();

                var blob = s.GetBlobClient(refname);

                if (blob.Exists())
                {
                    using var blobToDownload = blob.Download().Value;

                    var outputStream = new MemoryStream();

                    var downloadBuffer = new Byte[8192000];
                    int bytesRead;
                    int totalBytesDownloaded = 0;
                    while ((bytesRead = blobToDownload.Content.Read(downloadBuffer, 0, downloadBuffer.Length)) != 0)
                    {
                        outputStream.Write(downloadBuffer, 0, bytesRead);
                        totalBytesDownloaded += bytesRead;
                        if (action != null)
                        {
                            action(new ProgressEventArg()
                            {
                                TransferByte = totalBytesDownloaded,
                                TotalByte = blobToDownload.ContentLength,
                            });
                        }
                    }
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// File Downloader + Async Enable
        /// </summary>
        /// <param name="file"></param>
        /// <param name="refname"></param>
        /// <param name="blobcontainer"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public async Task<bool> DownloadFileFromContainerAsync(string file, string refname, string blobcontainer, Action<ProgressEventArg> action, CancellationToken cancellationToken=default)
        {
            // Unlike the other downloads, this one does not create the container. The existence
            // check runs without the token, but the download and every read honor it. The inner
            // catch traces write and cancellation errors with the blob name. The outer catch
            // handles failures before the file opens and also traces the path and stack trace.
            // FileMode.Create truncates an existing file.
            try
            {
                var s =  _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                var blob = s.GetBlobClient(refname);

                if (await blob.ExistsAsync())
                {
                    using var blobToDownload = (await blob.DownloadAsync(cancellationToken)).Value;

                    byte[] downloadBuffer = new Byte[8192000];
                    int totalBytesDownloaded = 0;

                    try
                    {
                        using (FileStream fs = File.Open(file, FileMode.Create, FileAccess.ReadWrite))
                        {
                            int bytesRead;
                            while ((bytesRead = await blobToDownload.Content.ReadAsync(downloadBuffer, 0, downloadBuffer.Length,cancellationToken)) != 0)
                            {
                                fs.Write(downloadBuffer, 0, bytesRead);
                                totalBytesDownloaded += bytesRead;

                                if (action != null)
                                {
                                    action(new ProgressEventArg()
                                    {
                                        TransferByte = totalBytesDownloaded,
                                        TotalByte = blobToDownload.ContentLength,
                                    });
                                }
                            }

                            // Flushes buffered file data asynchronously before closing. The
                            // dispose at the end of the using block then has nothing left to do.
                            await fs.FlushAsync();
                            fs.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine($"DownloadFileFromContainerAsync blob {refname} has error {e.Message}");
                        return false;
                    }
                    return true;
                }
                else
                {
                    Trace.WriteLine($"DownloadFileFromContainerAsync blob {refname} is not existed");
                    return false;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine($"DownloadFileFromContainerAsync ={file} - {e.Message} {e.StackTrace}");
                return false;
            }

        }

        /// <summary>
        /// Returns a MemoryStream that the caller owns and must dispose. After the loop, Position
        /// sits at the end of the stream, so a caller must set it back to 0 before reading. Reads
        /// use an 819,200-byte buffer, a tenth of the size the other downloads use. Null means
        /// either a missing blob or a traced failure.
        /// </summary>
        public async Task<MemoryStream> DownloadToMemoryStreamFromContainerAsync(string file, string refname, string blobcontainer, Action<ProgressEventArg> action)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);
                await s.CreateIfNotExistsAsync();

                var blob = s.GetBlobClient(refname);

                if (await blob.ExistsAsync())
                {
                    using var blobToDownload = (await blob.DownloadAsync()).Value;

                    var outputStream = new MemoryStream();

                    var downloadBuffer = new Byte[819200];
                    int bytesRead;
                    int totalBytesDownloaded = 0;
                    while ((bytesRead = await blobToDownload.Content.ReadAsync(downloadBuffer, 0, downloadBuffer.Length)) != 0)
                    {
                        outputStream.Write(downloadBuffer, 0, bytesRead);
                        totalBytesDownloaded += bytesRead;

                        if (action != null)
                        {
                            action(new ProgressEventArg()
                            {
                                TransferByte = totalBytesDownloaded,
                                TotalByte = blobToDownload.ContentLength,
                            });
                        }
                    }

                    return outputStream;
                }
                else
                {
                    Trace.WriteLine($"DownloadToMemoryStreamFromContainerAsync : {refname} is not existed!");
                }
                return null;
            }
            catch (Exception e)
            {
                Trace.WriteLine($"DownloadToMemoryStreamFromContainerAsync = {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Deletes the blob together with all of its snapshots. It returns true whether or not the
        /// blob existed, with only the trace line differing; false means an exception was thrown.
        /// </summary>
        public async Task<bool> RemoveFileAtContainer(string refname, string blobcontainer)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);

                var blob = s.GetBlobClient(refname);
                if (await blob.DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots))
                {
                    Trace.WriteLine($"RemoveFileAtContainer Write Complete = {refname}");
                }
                else
                {
                    Trace.WriteLine($"Cannot RemoveFileAtContainer Write Complete = {refname}");
                }



                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine($"RemoveFileAtContainer = {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// DeleteSnapshotsOption.None makes the service refuse a blob that still has snapshots.
        /// That refusal, like any other error, is caught and returned as false, while a missing
        /// blob returns true.
        /// </summary>
        public bool RemoveFileAtContainerNoAsync(string refname, string blobcontainer)
        {
            try
            {
                var s = _BlobServiceClient.GetBlobContainerClient(blobcontainer);

                var blob = s.GetBlobClient(refname);
                blob.DeleteIfExists(DeleteSnapshotsOption.None);


                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine($"RemoveFileAtContainerNoAsync = {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies the first blob from the listing to a new name in the same container while holding
        /// a lease on the source. The copy is started but not awaited to completion before the
        /// lease is checked. Errors are printed, the method waits for a console line, and then it
        /// rethrows.
        /// </summary>
        private static async Task CopyBlobAsync(BlobContainerClient container)
        {
            try
            {
                // Get a blob item in the container.
                BlobItem item = container.GetBlobs().FirstOrDefault();
                string blobName = item.Name;

                // Get a reference to a source blob.
                BlobClient sourceBlob = container.GetBlobClient(blobName);

                if (await sourceBlob.ExistsAsync())
                {
                    BlobLeaseClient lease = sourceBlob.GetBlobLeaseClient();
                    // A duration of -1 seconds requests an infinite lease, which lasts until it is
                    // broken or released.
                    await lease.AcquireAsync(TimeSpan.FromSeconds(-1));
                    BlobProperties sourceProperties = await sourceBlob.GetPropertiesAsync();
                    Console.WriteLine($"Lease state: {sourceProperties.LeaseState}");

                    // Get a reference to a destination blob.
                    BlobClient destBlob = container.GetBlobClient(Guid.NewGuid().ToString() + "-" + sourceBlob.Name);

                    // Start the copy operation.
                    await destBlob.StartCopyFromUriAsync(sourceBlob.Uri);

                    // Get the destination blob's properties.
                    _ = await (destBlob.GetPropertiesAsync());

                    sourceProperties = await (sourceBlob.GetPropertiesAsync());

                    if (sourceProperties.LeaseState == LeaseState.Leased)
                    {
                        // Breaking the lease ends it without needing the lease ID. The state is
                        // then read again to confirm the change.
                        await lease.BreakAsync();

                        // Update the source blob's properties to check the lease state.
                        sourceProperties = await (sourceBlob.GetPropertiesAsync());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.ReadLine();
                throw;
            }
        }

        /// <summary>
        /// Carries cumulative download progress: TransferByte is the bytes received so far and
        /// TotalByte is the blob's ContentLength. TransferByte * 100 / TotalByte gives a
        /// percentage; for example, 4,096,000 of 8,192,000 is 50.
        /// </summary>
        public class ProgressEventArg : EventArgs
        {
            public long TotalByte { get; set; }

            public long TransferByte { get; set; }

        }
       
        /// <summary>
        /// Each listed blob yields one instance. IsNoMoreNeed starts true and neither listing
        /// method changes it. MD5Checksum is null when the blob has no contentmd5 metadata entry.
        /// </summary>
        public class BlobFileInfo
        {
            public string BlobName { get; set; }
            public bool IsNoMoreNeed { get; set; } = true;
            public string MD5Checksum { get; set; }
        }
    }
}
