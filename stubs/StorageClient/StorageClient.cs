// Stand-in for the Microsoft.WindowsAzure.StorageClient library (WindowsAzure.Storage 1.x), whose
// versions with this namespace no package registry here serves. It keeps the old names that
// CalviRen calls and hands each call on to the served WindowsAzure.Storage 9.3.3 client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Blob = Microsoft.WindowsAzure.Storage.Blob;

namespace Microsoft.WindowsAzure
{
    using Microsoft.WindowsAzure.StorageClient;

    public class StorageCredentialsAccountAndKey
    {
        internal readonly Storage.Auth.StorageCredentials Credentials;

        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
            Credentials = new Storage.Auth.StorageCredentials(accountName, key);
        }
    }

    public class CloudStorageAccount
    {
        readonly Storage.CloudStorageAccount account;

        /// <summary>
        /// The account's public endpoints, over HTTPS when useHttps is true.
        /// </summary>
        public CloudStorageAccount(StorageCredentialsAccountAndKey credentials, bool useHttps)
        {
            account = new Storage.CloudStorageAccount(credentials.Credentials, useHttps);
        }

        public CloudStorageAccount(StorageCredentialsAccountAndKey credentials, Uri blobEndpoint, Uri queueEndpoint, Uri tableEndpoint)
        {
            account = new Storage.CloudStorageAccount(credentials.Credentials, blobEndpoint, queueEndpoint, tableEndpoint, null);
        }

        public CloudBlobClient CreateCloudBlobClient()
        {
            return new CloudBlobClient(account.CreateCloudBlobClient());
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public interface IListBlobItem
    {
        Uri Uri { get; }
    }

    public class CloudBlobClient
    {
        readonly Blob.CloudBlobClient client;

        internal CloudBlobClient(Blob.CloudBlobClient client)
        {
            this.client = client;
        }

        public CloudBlobContainer GetContainerReference(string containerName)
        {
            return new CloudBlobContainer(client.GetContainerReference(containerName));
        }
    }

    public class CloudBlobContainer
    {
        readonly Blob.CloudBlobContainer container;

        internal CloudBlobContainer(Blob.CloudBlobContainer container)
        {
            this.container = container;
        }

        public bool CreateIfNotExist()
        {
            return container.CreateIfNotExists();
        }

        public void Delete()
        {
            container.Delete();
        }

        /// <summary>
        /// The address is a blob name in this container or a blob's absolute URI.
        /// </summary>
        public CloudBlob GetBlockBlobReference(string blobAddress)
        {
            Uri uri;
            if (Uri.TryCreate(blobAddress, UriKind.Absolute, out uri))
            {
                return new CloudBlob(new Blob.CloudBlockBlob(uri, container.ServiceClient.Credentials));
            }
            return new CloudBlob(container.GetBlockBlobReference(blobAddress));
        }

        /// <summary>
        /// Every blob in the container, those in virtual folders included.
        /// </summary>
        public IEnumerable<IListBlobItem> ListBlobs()
        {
            return container.ListBlobs(null, true).Select(item => (IListBlobItem)new CloudBlob((Blob.CloudBlob)item));
        }
    }

    public class CloudBlob : IListBlobItem
    {
        readonly Blob.CloudBlob blob;

        internal CloudBlob(Blob.CloudBlob blob)
        {
            this.blob = blob;
        }

        public Uri Uri
        {
            get { return blob.Uri; }
        }

        public void UploadFile(string fileName)
        {
            ((Blob.CloudBlockBlob)blob).UploadFromFile(fileName);
        }

        public void DownloadToFile(string fileName)
        {
            blob.DownloadToFile(fileName, FileMode.Create);
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient.Protocol
{
    /// <summary>
    /// CalviRen imports this namespace but calls nothing in it.
    /// </summary>
    public static class BlobRequest
    {
    }
}
