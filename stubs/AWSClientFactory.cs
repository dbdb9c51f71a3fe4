// Stands in for the AWS SDK for .NET v1 and the AWS services: the clients that ManagedBridge
// asks for do the services' work on this machine, keeping their data under StubStore.Root.
using System;
using System.IO;
using Amazon.S3;
using Amazon.SimpleDB;

namespace Amazon
{
    public static class AWSClientFactory
    {
        /// <summary>
        /// Keys are ignored here; the SDK's client signs its requests with them.
        /// </summary>
        public static AmazonS3 CreateAmazonS3Client(string awsAccessKey, string awsSecretAccessKey)
        {
            return new AmazonS3Client();
        }

        public static AmazonSimpleDB CreateAmazonSimpleDBClient(string awsAccessKey, string awsSecretAccessKey)
        {
            return new AmazonSimpleDBClient();
        }
    }

    /// <summary>
    /// The folder that holds the services' data: AWS_STUB_ROOT, else aws-stub in the temp folder
    /// </summary>
    internal static class StubStore
    {
        public static string Folder(params string[] parts)
        {
            string root = Environment.GetEnvironmentVariable("AWS_STUB_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "aws-stub");
            }

            string folder = Path.Combine(root, Path.Combine(parts));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string FileName(string name)
        {
            return Uri.EscapeDataString(name);
        }
    }
}
