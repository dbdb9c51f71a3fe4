// Stands in for the AWS SDK for .NET v1 (Amazon.S3) and Amazon S3: objects are files under
// StubStore's folder s3/<bucket>/, one for each key.
using System;
using System.IO;
using System.Net;
using Amazon.S3.Model;

namespace Amazon.S3
{
    public interface AmazonS3 : IDisposable
    {
        PutObjectResponse PutObject(PutObjectRequest request);
        GetObjectResponse GetObject(GetObjectRequest request);
        GetObjectMetadataResponse GetObjectMetadata(GetObjectMetadataRequest request);
        DeleteObjectResponse DeleteObject(DeleteObjectRequest request);
    }

    public class AmazonS3Exception : Exception
    {
        public AmazonS3Exception(string message, HttpStatusCode statusCode, string errorCode, string requestId,
            string hostId, string xml, string requestAddress, WebHeaderCollection responseHeaders)
            : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
            RequestId = requestId;
            HostId = hostId;
            XML = xml;
            S3RequestAddress = requestAddress;
            ResponseHeaders = responseHeaders;
        }

        public HttpStatusCode StatusCode { get; }
        public string ErrorCode { get; }
        public string RequestId { get; }
        public string HostId { get; }
        public string XML { get; }
        public string S3RequestAddress { get; }
        public WebHeaderCollection ResponseHeaders { get; }
    }

    /// <summary>
    /// No endpoint or credentials are used here; every call works on local files.
    /// </summary>
    public class AmazonS3Client : AmazonS3
    {
        public PutObjectResponse PutObject(PutObjectRequest request)
        {
            byte[] data = File.ReadAllBytes(request.FilePath);
            File.WriteAllBytes(ObjectPath(request.BucketName, request.Key), data);

            PutObjectResponse response = new PutObjectResponse();
            // The Date header is this machine's UTC time in RFC 1123 form. In the SDK it is the
            // Date that S3 sends back with the response.
            response.Headers.Set("Date", DateTime.UtcNow.ToString("R"));
            return response;
        }

        public GetObjectResponse GetObject(GetObjectRequest request)
        {
            string path = ExistingObjectPath(request.BucketName, request.Key);
            return new GetObjectResponse(File.ReadAllBytes(path));
        }

        public GetObjectMetadataResponse GetObjectMetadata(GetObjectMetadataRequest request)
        {
            string path = ExistingObjectPath(request.BucketName, request.Key);

            GetObjectMetadataResponse response = new GetObjectMetadataResponse();
            response.Headers.Set("Last-Modified", File.GetLastWriteTimeUtc(path).ToString("R"));
            return response;
        }

        public DeleteObjectResponse DeleteObject(DeleteObjectRequest request)
        {
            File.Delete(ObjectPath(request.BucketName, request.Key));
            return new DeleteObjectResponse();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Any bucket name works, because its folder is created on demand. S3 instead rejects a
        /// bucket that does not exist with NoSuchBucket.
        /// </summary>
        private static string ObjectPath(string bucket, string key)
        {
            return Path.Combine(StubStore.Folder("s3", bucket), StubStore.FileName(key));
        }

        private static string ExistingObjectPath(string bucket, string key)
        {
            string path = ObjectPath(bucket, key);
            if (!File.Exists(path))
            {
                // The request id is random, and the host id and XML are null. The SDK fills these
                // from S3's error response.
                throw new AmazonS3Exception("The specified key does not exist.", HttpStatusCode.NotFound, "NoSuchKey",
                    Guid.NewGuid().ToString("N"), null, null, bucket + "/" + key, new WebHeaderCollection());
            }

            return path;
        }
    }
}

namespace Amazon.S3.Model
{
    public abstract class S3Request<T> where T : S3Request<T>
    {
        public string BucketName { get; private set; }
        public string Key { get; private set; }

        public T WithBucketName(string bucketName)
        {
            BucketName = bucketName;
            return (T)this;
        }

        public T WithKey(string key)
        {
            Key = key;
            return (T)this;
        }
    }

    public class PutObjectRequest : S3Request<PutObjectRequest>
    {
        public string FilePath { get; private set; }

        public PutObjectRequest WithFilePath(string filePath)
        {
            FilePath = filePath;
            return this;
        }
    }

    public class GetObjectRequest : S3Request<GetObjectRequest>
    {
    }

    public class GetObjectMetadataRequest : S3Request<GetObjectMetadataRequest>
    {
    }

    public class DeleteObjectRequest : S3Request<DeleteObjectRequest>
    {
    }

    public class S3Response : IDisposable
    {
        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();

        public void Dispose()
        {
        }
    }

    public class PutObjectResponse : S3Response
    {
    }

    public class GetObjectMetadataResponse : S3Response
    {
    }

    public class DeleteObjectResponse : S3Response
    {
    }

    public class GetObjectResponse : S3Response
    {
        private readonly byte[] mData;

        internal GetObjectResponse(byte[] data)
        {
            mData = data;
        }

        /// <summary>
        /// Writes the object to a new file; fails if the file already exists
        /// </summary>
        public void WriteResponseStreamToFile(string filePath)
        {
            using (FileStream file = new FileStream(filePath, FileMode.CreateNew))
            {
                file.Write(mData, 0, mData.Length);
            }
        }
    }
}
