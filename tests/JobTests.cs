/*
 * Checks each public job of the cloud manager, most often calling the synchronous and asynchronous
 * forms side by side so that both must give the same result. Every test works in containers under
 * fresh GUID-based names, so tests share only the singleton manager and never each other's blobs.
 * The assertions fix the failure contract: a missing blob gives false, null, an empty map or zero,
 * depending on the call, while removing a missing blob still gives true. Blob bytes are checked
 * through ReadBlob, which downloads the blob into memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using VelleRio.CloudService.Azure.CloudServices;
using Xunit;

namespace VelleRio.CloudService.Azure.Tests
{
    /// <summary>
    /// One test per job of the library, run against Azurite through ElleRelCloudServiceManagerV2.Instance.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Static so that every test uses the same singleton manager, even though xUnit runs each
        /// test on a fresh JobTests object.
        /// </summary>
        private static readonly ElleRelCloudServiceManagerV2 Cloud = ElleRelCloudServiceManagerV2.Instance;

        /// <summary>
        /// Creates a container under a new name so each test works apart from the others; "t" plus
        /// the 32 hex digits of Guid format N gives a 33-character lowercase name, inside Azure's 3
        /// to 63 character rule.
        /// </summary>
        private static string NewContainer()
        {
            var name = "t" + Guid.NewGuid().ToString("N");
            Cloud.CreateBolbContainerIfNotExist(name);
            return name;
        }

        /// <summary>
        /// ToArray copies the whole buffer whatever the stream's position, which matters because
        /// the download leaves the stream at its end (see J07). A missing blob yields a null stream
        /// here, so callers use this only on blobs they have uploaded.
        /// </summary>
        private static async Task<byte[]> ReadBlob(string refname, string container)
        {
            return (await Cloud.DownloadToMemoryStreamFromContainerAsync(null, refname, container, null)).ToArray();
        }

        [Fact]
        public async Task J01_CreateContainer_ExistsAndSecondCallDoesNotThrow()
        {
            // Names are made directly rather than through NewContainer, so the first create call
            // is the one under test.
            var c1 = "t" + Guid.NewGuid().ToString("N");
            var c2 = "t" + Guid.NewGuid().ToString("N");
            Cloud.CreateBolbContainerIfNotExist(c1);
            // A repeat call on an existing container must not throw; reaching the next line is the
            // check.
            Cloud.CreateBolbContainerIfNotExist(c1);
            await Cloud.CreateBolbContainerIfNotExistAsync(c2);
            await Cloud.CreateBolbContainerIfNotExistAsync(c2);

            // An upload only succeeds into a container that exists.
            Assert.True(Cloud.UploadStringToContainer("x", "x.txt", c1, null));
            Assert.True(await Cloud.UploadStringToContainerAsync("y", "y.txt", c2, null));
            // A freshly generated name that was never created stands for a missing container, and
            // the upload must return false rather than throw.
            Assert.False(Cloud.UploadStringToContainer("z", "z.txt", "t" + Guid.NewGuid().ToString("N"), null));
        }

        [Fact]
        public async Task J02_UploadText_HoldsTextAndMetadata_EmptyTextMakesNoBlob()
        {
            var c = NewContainer();
            var meta = new Dictionary<string, string> { ["owner"] = "elle" };
            Assert.True(Cloud.UploadStringToContainer("hello", "a.txt", c, null, meta));
            Assert.True(await Cloud.UploadStringToContainerAsync("world", "b.txt", c, null, meta));

            Assert.Equal("hello", Cloud.DownloadToStringFromContainer("a.txt", c, null));
            Assert.Equal("world", Cloud.DownloadToStringFromContainer("b.txt", c, null));
            Assert.Equal("elle", Cloud.GetFileMetaData("a.txt", c)["owner"]);
            Assert.Equal("elle", Cloud.GetFileMetaData("b.txt", c)["owner"]);

            // Empty and null text count as nothing to upload: the call returns false, and the
            // IsFileOnBolb checks show that no empty blob is left behind.
            Assert.False(Cloud.UploadStringToContainer("", "e.txt", c, null));
            Assert.False(await Cloud.UploadStringToContainerAsync(null, "f.txt", c, null));
            Assert.False(Cloud.IsFileOnBolb("e.txt", c));
            Assert.False(Cloud.IsFileOnBolb("f.txt", c));
        }

        [Fact]
        public async Task J03_UploadFile_HoldsFileContentTypeAndMetadata_MissingFileIsFalse()
        {
            var c = NewContainer();
            // GetTempFileName creates an empty file, which is then filled with four known bytes.
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4 });
            var meta = new Dictionary<string, string> { ["kind"] = "raw" };

            // Only this call passes a content type, so only f.bin's properties are checked for it.
            Assert.True(Cloud.UploadFileToContainer(file, "f.bin", c, null, meta, "application/x-test"));
            Assert.True(await Cloud.UploadFileToContainerAsync(file, "g.bin", c, null, meta));

            var props = await Cloud.GetBlobProperties("f.bin", c);
            Assert.Equal("application/x-test", props.ContentType);
            Assert.Equal("raw", props.Metadata["kind"]);
            Assert.Equal("raw", Cloud.GetFileMetaData("g.bin", c)["kind"]);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, await ReadBlob("f.bin", c));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, await ReadBlob("g.bin", c));

            // A GUID name under the temp folder is never created, so this path does not exist, and
            // both upload forms must return false.
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.False(Cloud.UploadFileToContainer(missing, "m.bin", c, null));
            Assert.False(await Cloud.UploadFileToContainerAsync(missing, "n.bin", c, null));
            File.Delete(file);
        }

        [Fact]
        public async Task J04_UploadStream_HoldsBytesFromPositionOn()
        {
            var c = NewContainer();
            var meta = new Dictionary<string, string> { ["part"] = "tail" };
            // A fresh stream is built for each call, so no upload receives a stream that an
            // earlier upload has already read. Position 2 makes the expected blob the last three
            // bytes: 7, 6, 5.
            MemoryStream Source()
            {
                return new MemoryStream(new byte[] { 9, 8, 7, 6, 5 }) { Position = 2 };
            }

            Assert.True(Cloud.UploadMemoryStreamToContainer(Source(), "m1", c, null, meta));
            Assert.True(await Cloud.UploadMemoryStreamToContainerAsync(Source(), "m2", c, null));
            // Called with three arguments only, so it runs on its defaults for the progress and
            // metadata arguments that the other calls pass.
            Assert.True(Cloud.UploadStreamToContainer(Source(), "s1", c));
            Assert.True(await Cloud.UploadStreamToContainerAsync(Source(), "s2", c, null, meta));

            // All four upload forms must skip the bytes before Position, so 9 and 8 never reach
            // the blob.
            foreach (var name in new[] { "m1", "m2", "s1", "s2" })
            {
                Assert.Equal(new byte[] { 7, 6, 5 }, await ReadBlob(name, c));
            }
            Assert.Equal("tail", Cloud.GetFileMetaData("m1", c)["part"]);
            Assert.Equal("tail", Cloud.GetFileMetaData("s2", c)["part"]);
        }

        [Fact]
        public async Task J05_DownloadText_ProgressReachesTotal_MissingIsNull()
        {
            var c = NewContainer();
            // The text is 3000 characters, and the final progress report is expected to show 3000
            // total bytes.
            var text = new string('q', 3000);
            Cloud.UploadStringToContainer(text, "q.txt", c, null);

            // Each callback overwrites its variable, so after the download only the last report
            // remains, and that report must show the transfer complete.
            ElleRelCloudServiceManagerV2.ProgressEventArg last = null, lastAsync = null;
            Assert.Equal(text, Cloud.DownloadToStringFromContainer("q.txt", c, p => last = p));
            Assert.Equal(text, await Cloud.DownloadToStringFromContainerAsync("q.txt", c, p => lastAsync = p));
            Assert.Equal(3000, last.TotalByte);
            Assert.Equal(last.TotalByte, last.TransferByte);
            Assert.Equal(lastAsync.TotalByte, lastAsync.TransferByte);

            // Both forms return null for a missing blob, not an empty string.
            Assert.Null(Cloud.DownloadToStringFromContainer("none.txt", c, null));
            Assert.Null(await Cloud.DownloadToStringFromContainerAsync("none.txt", c, null));
        }

        [Fact]
        public async Task J06_DownloadToFile_FileHoldsBlob_MissingIsFalse()
        {
            var c = NewContainer();
            Cloud.UploadStringToContainer("file one", "d1.txt", c, null);
            Cloud.UploadStringToContainer("file two", "d2.txt", c, null);
            // The temp files already exist, so the downloads must overwrite them; the same files
            // are reused below for the missing-blob case.
            var f1 = Path.GetTempFileName();
            var f2 = Path.GetTempFileName();

            Assert.True(Cloud.DownloadFileFromContainer(f1, "d1.txt", c, null));
            Assert.True(await Cloud.DownloadFileFromContainerAsync(f2, "d2.txt", c, null));
            Assert.Equal("file one", File.ReadAllText(f1));
            Assert.Equal("file two", File.ReadAllText(f2));

            // A failed download returns false; what happens to the existing file is not checked.
            Assert.False(Cloud.DownloadFileFromContainer(f1, "none.txt", c, null));
            Assert.False(await Cloud.DownloadFileFromContainerAsync(f2, "none.txt", c, null));
            File.Delete(f1);
            File.Delete(f2);
        }

        [Fact]
        public async Task J07_DownloadToMemory_ProgressAndBytes_MissingIsFalseOrNull()
        {
            var c = NewContainer();
            // The 1000 bytes count 0 to 255 and wrap around, so any reordering shows up in the
            // byte comparison.
            var bytes = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            Cloud.UploadMemoryStreamToContainer(new MemoryStream(bytes), "m.bin", c, null);

            ElleRelCloudServiceManagerV2.ProgressEventArg last = null;
            // The synchronous form reports only success; its last progress report must show all
            // 1000 bytes transferred out of 1000.
            Assert.True(Cloud.DownloadToMemoryStreamFileFromContainer(null, "m.bin", c, p => last = p));
            Assert.Equal(1000, last.TransferByte);
            Assert.Equal(1000, last.TotalByte);

            var ms = await Cloud.DownloadToMemoryStreamFromContainerAsync(null, "m.bin", c, null);
            // The returned stream is left at its end rather than rewound. A caller reading it with
            // Read must first set Position to 0, while ToArray is unaffected.
            Assert.Equal(ms.Length, ms.Position);
            Assert.Equal(bytes, ms.ToArray());

            // For a missing blob the synchronous form gives false and the asynchronous form gives
            // null.
            Assert.False(Cloud.DownloadToMemoryStreamFileFromContainer(null, "none.bin", c, null));
            Assert.Null(await Cloud.DownloadToMemoryStreamFromContainerAsync(null, "none.bin", c, null));
        }

        [Fact]
        public async Task J08_ListContainer_NamesAndChecksums()
        {
            var c = NewContainer();
            // The listing's MD5Checksum is expected to come from the contentmd5 metadata entry:
            // abc123 for a.txt, and null for b.txt, which has none.
            Cloud.UploadStringToContainer("a", "a.txt", c, null, new Dictionary<string, string> { ["contentmd5"] = "abc123" });
            Cloud.UploadStringToContainer("b", "b.txt", c, null);

            var listed = (await Cloud.GetContainerFileListAsync(c)).ToDictionary(f => f.BlobName, f => f.MD5Checksum);
            Assert.Equal(new Dictionary<string, string> { ["a.txt"] = "abc123", ["b.txt"] = null }, listed);
            // The synchronous listing must match the asynchronous one exactly, checksums included.
            Assert.Equal(listed, Cloud.GetContainerFileList(c).ToDictionary(f => f.BlobName, f => f.MD5Checksum));
        }

        [Fact]
        public async Task J09_ReadMetadata_EmptyWhenNone_MissingIsNull()
        {
            var c = NewContainer();
            Cloud.UploadStringToContainer("a", "a.txt", c, null, new Dictionary<string, string> { ["k"] = "v" });
            Cloud.UploadStringToContainer("b", "b.txt", c, null);

            // GetBlobMetadata, GetFileMetaData and GetFileMetaDataAsync must all return the stored
            // pair.
            Assert.Equal("v", (await Cloud.GetBlobMetadata("a.txt", c))["k"]);
            Assert.Equal("v", Cloud.GetFileMetaData("a.txt", c)["k"]);
            Assert.Equal("v", (await Cloud.GetFileMetaDataAsync("a.txt", c))["k"]);
            // A blob without metadata gives an empty map, while a missing blob gives null, so
            // callers can tell the two cases apart.
            Assert.Empty(Cloud.GetFileMetaData("b.txt", c));

            Assert.Null(await Cloud.GetBlobMetadata("none.txt", c));
            Assert.Null(Cloud.GetFileMetaData("none.txt", c));
            Assert.Null(await Cloud.GetFileMetaDataAsync("none.txt", c));
        }

        [Fact]
        public async Task J10_ReadSizeAndProperties_MissingIsZeroOrNull()
        {
            var c = NewContainer();
            Cloud.UploadStringToContainer("12345", "five.txt", c, null);

            // "12345" must read as 5 from every size reader and from ContentLength.
            Assert.Equal(5, await Cloud.GetBlobFileSize("five.txt", c));
            Assert.Equal(5, await Cloud.GetBlobFileSizeAsync("five.txt", c));
            Assert.Equal(5, Cloud.GetBlobFileSizeNoAsync("five.txt", c));
            Assert.Equal(5, (await Cloud.GetBlobProperties("five.txt", c)).ContentLength);

            // A missing blob reads as size 0 from all three size readers, but GetBlobProperties
            // returns null for it.
            Assert.Equal(0, await Cloud.GetBlobFileSize("none.txt", c));
            Assert.Equal(0, await Cloud.GetBlobFileSizeAsync("none.txt", c));
            Assert.Equal(0, Cloud.GetBlobFileSizeNoAsync("none.txt", c));
            Assert.Null(await Cloud.GetBlobProperties("none.txt", c));
        }

        [Fact]
        public async Task J11_BlobExists()
        {
            var c = NewContainer();
            Cloud.UploadStringToContainer("here", "here.txt", c, null);

            Assert.True(Cloud.IsFileOnBolb("here.txt", c));
            Assert.True(await Cloud.IsBolbExistsAsync("here.txt", c));
            Assert.False(Cloud.IsFileOnBolb("none.txt", c));
            Assert.False(await Cloud.IsBolbExistsAsync("none.txt", c));
        }

        [Fact]
        public async Task J12_CopyBlob_CopyHoldsSourceAndSourceStays_MissingSourceIsFalse()
        {
            var c1 = NewContainer();
            var c2 = NewContainer();
            Cloud.UploadStringToContainer("original", "src.txt", c1, null);

            // The three-argument form copies within c1, and the four-argument form copies from c1
            // into c2 under a new name.
            Assert.True(await Cloud.CopyBlobAsync(c1, "src.txt", "copy.txt"));
            Assert.True(await Cloud.CopyBlobAsync(c1, c2, "src.txt", "other.txt"));
            Assert.Equal("original", Cloud.DownloadToStringFromContainer("copy.txt", c1, null));
            Assert.Equal("original", Cloud.DownloadToStringFromContainer("other.txt", c2, null));
            // Copying must leave the source in place.
            Assert.Equal("original", Cloud.DownloadToStringFromContainer("src.txt", c1, null));

            // A missing source gives false from both copy forms.
            Assert.False(await Cloud.CopyBlobAsync(c1, "none.txt", "x.txt"));
            Assert.False(await Cloud.CopyBlobAsync(c1, c2, "none.txt", "x.txt"));
        }

        [Fact]
        public async Task J13_MoveBlob_StandsInDestinationOnly()
        {
            var src = NewContainer();
            var dst = NewContainer();
            Cloud.UploadStringToContainer("moving", "b.txt", src, null);

            // The blob keeps its name; after the move it can be read from dst and is gone from
            // src.
            Assert.True(await Cloud.MoveBlob("b.txt", src, dst));
            Assert.Equal("moving", Cloud.DownloadToStringFromContainer("b.txt", dst, null));
            Assert.False(Cloud.IsFileOnBolb("b.txt", src));
        }

        [Fact]
        public async Task J14_ReadOnlyLink_ReadsForTenHoursAndRefusesWrites()
        {
            var c = NewContainer();
            Cloud.UploadStringToContainer("shared", "s.txt", c, null);
            // The link is expected to carry its own permission, so a plain HttpClient with no
            // credentials can read the blob through it.
            var uri = Cloud.GetServiceSasUriForBlob("s.txt", c);

            using (var http = new HttpClient())
            {
                Assert.Equal("shared", await http.GetStringAsync(uri));

                var put = new HttpRequestMessage(HttpMethod.Put, uri) { Content = new StringContent("changed") };
                put.Headers.Add("x-ms-blob-type", "BlockBlob");
                // A write through the same link must be refused with 403, which shows the link
                // grants reading only.
                Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(put)).StatusCode);
            }
            // se is the signed-expiry query field. It must lie between 9.9 and 10 hours from now,
            // and the 0.1 hour of slack covers the time spent since the link was made.
            var expiry = DateTimeOffset.Parse(HttpUtility.ParseQueryString(uri.Query)["se"]);
            Assert.InRange(expiry - DateTimeOffset.UtcNow, TimeSpan.FromHours(9.9), TimeSpan.FromHours(10));
            Assert.Equal("shared", Cloud.DownloadToStringFromContainer("s.txt", c, null));
        }

        [Fact]
        public async Task J15_RemoveBlob_GoneWhenCallReturns_MissingIsTrue()
        {
            var c = NewContainer();
            Cloud.UploadStringToContainer("r1", "r1.txt", c, null);
            Cloud.UploadStringToContainer("r2", "r2.txt", c, null);

            // Both removal forms must have the blob gone by the time they return.
            Assert.True(await Cloud.RemoveFileAtContainer("r1.txt", c));
            Assert.False(Cloud.IsFileOnBolb("r1.txt", c));
            Assert.True(Cloud.RemoveFileAtContainerNoAsync("r2.txt", c));
            Assert.False(Cloud.IsFileOnBolb("r2.txt", c));

            // Removing a blob that does not exist still returns true from both forms.
            Assert.True(await Cloud.RemoveFileAtContainer("none.txt", c));
            Assert.True(Cloud.RemoveFileAtContainerNoAsync("none.txt", c));
        }
    }
}
