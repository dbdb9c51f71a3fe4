// Stands in for the AWS SDK for .NET v1 (Amazon.SimpleDB) and Amazon SimpleDB: an item is a file
// of its name/value pairs under StubStore's folder sdb/<domain>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Amazon.SimpleDB.Model;

namespace Amazon.SimpleDB
{
    public interface AmazonSimpleDB : IDisposable
    {
        PutAttributesResponse PutAttributes(PutAttributesRequest request);
        GetAttributesResponse GetAttributes(GetAttributesRequest request);
        DeleteAttributesResponse DeleteAttributes(DeleteAttributesRequest request);
    }

    public class AmazonSimpleDBClient : AmazonSimpleDB
    {
        public PutAttributesResponse PutAttributes(PutAttributesRequest request)
        {
            // Any domain works, because its folder is created on demand. SimpleDB answers
            // NoSuchDomain for a domain that was never created.
            string path = ItemPath(request.DomainName, request.ItemName);
            List<string[]> pairs = ReadItem(path);

            // Only Exists set to false is checked. With Exists true, SimpleDB compares the
            // attribute's value, but this request type carries no value and that case passes
            // unchecked.
            if (request.Expected != null && request.Expected.Exists == false &&
                pairs.Exists(pair => pair[0] == request.Expected.Name))
            {
                // A failed condition throws InvalidOperationException here. The SDK throws
                // AmazonSimpleDBException with the error code ConditionalCheckFailed.
                throw new InvalidOperationException("ConditionalCheckFailed: attribute " + request.Expected.Name +
                    " already exists in item " + request.ItemName);
            }

            pairs.RemoveAll(pair => request.Attribute.Exists(attr => attr.Replace && attr.Name == pair[0]));
            foreach (ReplaceableAttribute attr in request.Attribute)
            {
                if (!pairs.Exists(pair => pair[0] == attr.Name && pair[1] == attr.Value))
                {
                    pairs.Add(new string[] { attr.Name, attr.Value });
                }
            }

            // No limit is enforced on the number of pairs or on value length. SimpleDB caps an
            // item at 256 name/value pairs and a value at 1024 bytes.
            File.WriteAllText(path, JsonSerializer.Serialize(pairs));
            return new PutAttributesResponse();
        }

        /// <summary>
        /// ConsistentRead is ignored, so reads always see the latest write, and pairs come back in
        /// stored order. SimpleDB may serve stale data unless ConsistentRead is set, and it
        /// promises no order.
        /// </summary>
        public GetAttributesResponse GetAttributes(GetAttributesRequest request)
        {
            GetAttributesResponse response = new GetAttributesResponse();
            foreach (string[] pair in ReadItem(ItemPath(request.DomainName, request.ItemName)))
            {
                response.GetAttributesResult.Attribute.Add(new Amazon.SimpleDB.Model.Attribute(pair[0], pair[1]));
            }

            return response;
        }

        public DeleteAttributesResponse DeleteAttributes(DeleteAttributesRequest request)
        {
            File.Delete(ItemPath(request.DomainName, request.ItemName));
            return new DeleteAttributesResponse();
        }

        public void Dispose()
        {
        }

        private static string ItemPath(string domain, string item)
        {
            return Path.Combine(StubStore.Folder("sdb", domain), StubStore.FileName(item));
        }

        private static List<string[]> ReadItem(string path)
        {
            if (!File.Exists(path))
            {
                return new List<string[]>();
            }

            return JsonSerializer.Deserialize<List<string[]>>(File.ReadAllText(path));
        }
    }
}

namespace Amazon.SimpleDB.Model
{
    public abstract class SimpleDBItemRequest<T> where T : SimpleDBItemRequest<T>
    {
        public string DomainName { get; private set; }
        public string ItemName { get; private set; }

        public T WithDomainName(string domainName)
        {
            DomainName = domainName;
            return (T)this;
        }

        public T WithItemName(string itemName)
        {
            ItemName = itemName;
            return (T)this;
        }
    }

    public class PutAttributesRequest : SimpleDBItemRequest<PutAttributesRequest>
    {
        public List<ReplaceableAttribute> Attribute { get; } = new List<ReplaceableAttribute>();
        public UpdateCondition Expected { get; private set; }

        public PutAttributesRequest WithAttribute(params ReplaceableAttribute[] list)
        {
            Attribute.AddRange(list);
            return this;
        }

        public PutAttributesRequest WithExpected(UpdateCondition expected)
        {
            Expected = expected;
            return this;
        }
    }

    public class GetAttributesRequest : SimpleDBItemRequest<GetAttributesRequest>
    {
        public bool ConsistentRead { get; private set; }

        public GetAttributesRequest WithConsistentRead(bool consistentRead)
        {
            ConsistentRead = consistentRead;
            return this;
        }
    }

    public class DeleteAttributesRequest : SimpleDBItemRequest<DeleteAttributesRequest>
    {
    }

    public class ReplaceableAttribute
    {
        public string Name { get; private set; }
        public string Value { get; private set; }
        public bool Replace { get; private set; }

        public ReplaceableAttribute WithName(string name)
        {
            Name = name;
            return this;
        }

        public ReplaceableAttribute WithValue(string value)
        {
            Value = value;
            return this;
        }

        public ReplaceableAttribute WithReplace(bool replace)
        {
            Replace = replace;
            return this;
        }
    }

    public class UpdateCondition
    {
        public string Name { get; private set; }
        public bool Exists { get; private set; } = true;

        public UpdateCondition WithName(string name)
        {
            Name = name;
            return this;
        }

        public UpdateCondition WithExists(bool exists)
        {
            Exists = exists;
            return this;
        }
    }

    public class Attribute
    {
        public Attribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class GetAttributesResult
    {
        public List<Attribute> Attribute { get; } = new List<Attribute>();
    }

    public class GetAttributesResponse
    {
        public GetAttributesResult GetAttributesResult { get; } = new GetAttributesResult();
    }

    public class PutAttributesResponse
    {
    }

    public class DeleteAttributesResponse
    {
    }
}
