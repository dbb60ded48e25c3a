/*
 * Runs one container through the library's jobs in order: create it before any upload, upload two
 * texts, list every blob with its checksum, read one text back and print a read-only link to it.
 */
using System;
using System.Collections.Generic;
using VelleRio.CloudService.Azure.CloudServices;

namespace VelleRio.CloudService.Azure.Example
{
    /// <summary>
    /// Makes a container, uploads two texts, lists them, downloads one and prints a read-only link.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var cloud = ElleRelCloudServiceManagerV2.Instance;
            var container = "example";
            cloud.CreateBolbContainerIfNotExist(container);

            cloud.UploadStringToContainer("Hello from the example.", "hello.txt", container, null, new Dictionary<string, string> { ["contentmd5"] = "example-md5" });
            cloud.UploadStringToContainer("A second text.", "second.txt", container, null);

            foreach (var f in cloud.GetContainerFileList(container))
            {
                // MD5Checksum comes back null for a blob uploaded without contentmd5 metadata, so
                // second.txt prints (none).
                Console.WriteLine($"{f.BlobName}  contentmd5={f.MD5Checksum ?? "(none)"}");
            }
            Console.WriteLine(cloud.DownloadToStringFromContainer("hello.txt", container, null));
            Console.WriteLine(cloud.GetServiceSasUriForBlob("hello.txt", container));
        }
    }
}
