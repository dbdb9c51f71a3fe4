using System;
using System.Collections.Generic;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SimpleDB;
using Amazon.SimpleDB.Model;
using System.IO;
using System.Net;
using Amazon.SimpleEmail;
using Amazon.SimpleEmail.Model;

public partial class ManagedBridge : IDisposable
{

    /// <summary>
    /// Stays null unless Connect received a non-null bucket; CheckS3 relies on that to reject S3
    /// calls.
    /// </summary>
    private AmazonS3 mS3Client;
    private string mS3Bucket;

    /// <summary>
    /// Stays null unless Connect received a non-null domain; CheckSDB relies on that to reject
    /// SimpleDB calls.
    /// </summary>
    private AmazonSimpleDB mSDBClient;
    private string mSDBDomain;

    private AmazonSimpleEmailServiceClient mSimpleEmailClient;

    /// <summary>
    /// Owns every native string returned by to_native. They are freed only when the bridge is
    /// disposed, so pointers handed to native callers stay valid until then.
    /// </summary>
    private msclr.interop.marshal_context mMarshalContext;
    
    /// <summary>
    /// Holds only the outcome of the most recent public call, because each public method clears it
    /// first. Native callers read it through HasError().
    /// </summary>
    private Exception mLastError;

    // Constructor
    public ManagedBridge()
    {
        mS3Client = null;
        mSDBClient = null;
        mSimpleEmailClient = null;
        // Created up front because Connect and every other entry point marshal their arguments
        // through it.
        mMarshalContext = new msclr.interop.marshal_context();
        mS3Bucket = null;
        mSDBDomain = null;

        mLastError = null;
    }

    // Cleanup
    private void ReleaseResources()
    {
        // Clean up the Marshal Context
        if (this.mMarshalContext != null)
        {
            // Disposed first. This frees all native strings handed out by to_native, so callers
            // must have copied them before Dispose.
            mMarshalContext.Dispose();
        }

        // Clean up the S3/SDB Clients
        if (this.mS3Client != null)
        {
            mS3Client.Dispose();
        }

        if (this.mSDBClient != null)
        {
            mSDBClient.Dispose();
        }

        if (this.mSimpleEmailClient != null)
        {
            mSimpleEmailClient.Dispose();
        }
    }

    /// <summary>
    /// Both keys are always used, since the email client is built on every call. Bucket and domain
    /// are optional and switch the S3 and SimpleDB clients on separately. If a step throws, the
    /// clients created before it stay assigned and the error is kept in mLastError.
    /// </summary>
    public unsafe void Connect(
        char* pszwPublicKey,
        char* pszwPrivateKey,
        char* pszwS3Bucket,
        char* pszwSDBDomain)
    {
        ClearLastError();
        try
        {
            if (pszwS3Bucket != null)
            {
                // Only connect to S3 if bucket is non-NULL

                mS3Client = AWSClientFactory.CreateAmazonS3Client(
                to_managed(pszwPublicKey), to_managed(pszwPrivateKey));

                mS3Bucket = to_managed(pszwS3Bucket);
            }

            if (pszwSDBDomain != null)
            {
                // Only connect to SDB if domain is non-NULL

                mSDBClient = AWSClientFactory.CreateAmazonSimpleDBClient(
                to_managed(pszwPublicKey), to_managed(pszwPrivateKey));

                mSDBDomain = to_managed(pszwSDBDomain);
            }

            // Built whether or not S3 or SimpleDB were requested, so email can work with both of
            // them null.
            mSimpleEmailClient = new AmazonSimpleEmailServiceClient(
                to_managed(pszwPublicKey), to_managed(pszwPrivateKey));
        }
        catch (Exception exc)
        {
            StoreLastError(exc);
        }
    }

    /// <summary>
    /// pszwModDateOut may be null. If given, it must hold at least 256 wide chars. It receives the
    /// HTTP Date header of the PUT response; if that header is absent, the buffer is left
    /// untouched.
    /// </summary>
    public unsafe void S3PutObject(
        char* pszwObjectKey,
        char* pszwObjectPath,
        char* pszwModDateOut)
    {
        PutObjectResponse res = null;

        ClearLastError();

        try
        {
            CheckS3();

            // Execute the PutObject operation
            PutObjectRequest request = new PutObjectRequest();
            request.WithBucketName(mS3Bucket).
                    WithFilePath(to_managed(pszwObjectPath)).WithKey(to_managed(pszwObjectKey));

            try
            {
                res = mS3Client.PutObject(request);

                // Copy back mod date if requested
                if (pszwModDateOut != null && res.Headers.Get("Date") != null)
                {
                    // Copies into the caller's buffer at once, so the marshalled string needs to
                    // live only until the bridge is disposed.
                    CRTWrapper.wcscpy_s(pszwModDateOut, 256, to_native(res.Headers.Get("Date")));
                }
            }
            finally
            {
                // res stays null if PutObject throws, so only a response actually received is
                // disposed.
                if (res != null)
                {
                    res.Dispose();
                }
            }

        }
        catch (Exception err)
        {
            StoreLastError(err);
        }
    }

    public unsafe void S3DeleteObject(
        char* pszwObjectKey)
    {
        DeleteObjectRequest request = null;
        ClearLastError();

        try
        {
            CheckS3();
            request = new DeleteObjectRequest();
            request.WithBucketName(mS3Bucket).WithKey(to_managed(pszwObjectKey));
            mS3Client.DeleteObject(request);


        }
        catch (Exception err)
        {
            StoreLastError(err);
        }
    }

    /// <summary>
    /// The local file is removed only after GetObject succeeds, so a failed request keeps any
    /// existing file. A failure while writing the stream happens after the delete, so no file is
    /// left.
    /// </summary>
    public unsafe void S3GetObject(
        char* pszwObjectKey,
        char* pszwObjectPath)
    {
        string objectPath;
        GetObjectResponse response = null;
        GetObjectRequest request;
        ClearLastError();

        try
        {
            CheckS3();

            request = new GetObjectRequest();

            request.WithBucketName(mS3Bucket).WithKey(to_managed(pszwObjectKey));

            try
            {
                response = mS3Client.GetObject(request);

                // Delete the existing file (must do manually -- WriteToFile fails if
                // the file already exists)
                objectPath = to_managed(pszwObjectPath);

                if (File.Exists(objectPath))
                {
                    File.Delete(objectPath);
                }

                response.WriteResponseStreamToFile(objectPath);
            }
            finally
            {
                if (response != null)
                {
                    response.Dispose();
                }
            }

        }
        catch (Exception err)
        {
            StoreLastError(err);
        }
    }

    /// <summary>
    /// pszwModDateOut may be null. S3DoesObjectExist passes null to use this only as an existence
    /// probe. A non-null buffer must hold 256 wide chars and receives the Last-Modified header.
    /// </summary>
    public unsafe void S3GetObjectModDate(
        char* pszwObjectKey,
        char* pszwModDateOut)
    {
        GetObjectMetadataResponse res;
        GetObjectMetadataRequest request = null;
        ClearLastError();

        try
        {
            CheckS3();

            // Execute the GetObjectMetadata operation
            request = new GetObjectMetadataRequest();
            request.WithBucketName(mS3Bucket).WithKey(to_managed(pszwObjectKey));
            res = null;

            try
            {
                res = mS3Client.GetObjectMetadata(request);

                // Copy back mod date if requested
                if (pszwModDateOut != null && res.Headers.Get("Last-Modified") != null)
                {
                    CRTWrapper.wcscpy_s(pszwModDateOut, 256, to_native(res.Headers.Get("Last-Modified")));
                }
            }
            finally
            {
                if (res != null)
                {
                    res.Dispose();
                }
            }

        }
        catch (Exception err)
        {
            StoreLastError(err);
        }
    }

    /// <summary>
    /// Returns 1 if the metadata request succeeds, otherwise 0. Not-found outcomes clear the error,
    /// so a 0 with HasError() == 0 means missing, and a 0 with HasError() == 1 means the check
    /// itself failed.
    /// </summary>
    public unsafe int S3DoesObjectExist(
        char* pszwObjectKey)
    {
        ClearLastError();

        try
        {
            CheckS3();

            // This call clears and then sets mLastError itself, which is why the result is read
            // back through HasError().
            this.S3GetObjectModDate(pszwObjectKey, null);

            if (this.HasError() != 0)
            {
                // After this clear, mLastError is null, so the following S3 check is false and 0
                // is still returned.
                if (is_fileNotFoundError(mLastError))
                {
                    ClearLastError();
                }

                // if msg is notfound, just clear msg
                if (is_amazonS3Error(mLastError) && ((AmazonS3Exception)mLastError).StatusCode == HttpStatusCode.NotFound)
                {
                    ClearLastError();
                }

                // Object does not exist (or some other S3 error)
                return (0);
            }

            // Object exists
            return (1);
        }
        catch (Exception exc)
        {
            StoreLastError(exc);
            return (0);
        }
    }

    /// <summary>
    /// Delete an Amazon SimpleDB item
    /// </summary>
    /// <param name="pszwItemName">[in] unicode name of the item to delete</param>
    public unsafe void SDBDeleteItem(
        char* pszwItemName)
    {
        DeleteAttributesRequest request = null;
        ClearLastError();

        try
        {
            request = new DeleteAttributesRequest();
            request.WithDomainName(mSDBDomain).WithItemName(to_managed(pszwItemName));
            mSDBClient.DeleteAttributes(request);

        }
        catch (Exception exc)
        {
            StoreLastError(exc);
        }

    }

    /// <summary>
    /// Rename an Amazon SimpleDB item, creating a new item and deleting the old one
    /// </summary>
    /// <param name="pszwOrigItemName">[in] unicode name of the item to rename</param>
    /// <param name="pszwNewItemName">[in] unicode new name for the item</param>
    public unsafe void SDBRenameItem(
        char* pszwOrigItemName,
        char* pszwNewItemName)
    {
        // The copy is written before the original is deleted, so a failed put leaves the original
        // item intact. An item with no attributes leads to no writes and no error.
        GetAttributesRequest getRequest = null;
        GetAttributesResponse getResponse = null;
        GetAttributesResult getResult = null;
        PutAttributesRequest putRequest = null;
        ClearLastError();

        try
        {
            CheckSDB();
            getRequest = new GetAttributesRequest();
            getRequest.WithDomainName(mSDBDomain).WithItemName(
                to_managed(pszwOrigItemName)).WithConsistentRead(true);
            getResponse = mSDBClient.GetAttributes(getRequest);
            getResult = getResponse.GetAttributesResult;
            

            if (getResult.Attribute.Count > 0)
            {
                putRequest = new PutAttributesRequest();

                putRequest.WithDomainName(mSDBDomain).WithItemName(to_managed(pszwNewItemName));

                // Each value comes back as its own Attribute entry, so an attribute with several
                // values is copied as several name/value pairs.
                for (int i = 0; i < getResult.Attribute.Count; i++)
                {
                    putRequest.WithAttribute(
                        new ReplaceableAttribute().WithName(getResult.Attribute[i].Name).WithValue(
                        getResult.Attribute[i].Value));
                }

                mSDBClient.PutAttributes(putRequest);

                // Skipped when the names are equal; otherwise the item just written would be
                // deleted.
                if (to_managed(pszwOrigItemName) != to_managed(pszwNewItemName))
                {
                    // SDBDeleteItem catches its own failure and stores it in mLastError, so a
                    // failed delete is reported through HasError() rather than the catch below.
                    SDBDeleteItem(pszwOrigItemName);
                }
            }

        }
        catch (Exception exc)
        {
            StoreLastError(exc);
        }

    }

    /// <summary>
    /// Create an Amazon SimpleDB item
    /// </summary>
    /// <param name="pszwItemName">[in] unicode name of the item to create</param>
    /// <param name="iAttr">[in] number of attributes specified in the pszwAttrs
    ///                     array; unicode strings are specified pair wise
    ///                     (key, attributeValue)</param>
    /// <param name="ppAttrs">[in] unicode attributes to replace or add to the specified item</param>
    /// <param name="iNonReplaceAttr">[in] multiple of 2 into the ppAttrs array that matches
    ///                               the attribute key for which Update would not be allowed
    ///                               (i.e. do not replace)</param>
    public unsafe void SDBCreateItem(
        char* pszwItemName,
        int iAttr,
        char** ppAttrs,
        int iNonReplaceAttr)
    {
        int i;
        PutAttributesRequest request = null;
        ClearLastError();

        try
        {
            CheckSDB();
            // All attributes go in one request, so the condition guards them all
            request = new PutAttributesRequest();
            request.WithDomainName(mSDBDomain).WithItemName(to_managed(pszwItemName));
            // ppAttrs holds iAttr name/value pairs. For example, iAttr = 3 gives i = 0, 2, 4 and
            // reads ppAttrs[0] to ppAttrs[5]. An iAttr of zero or less sends a request with no
            // attributes.
            for (i = 0; i < iAttr * 2; i += 2)
            {
                // iNonReplaceAttr must be the even index of a name. For example, 2 selects the
                // pair ppAttrs[2] and ppAttrs[3]. An odd or out-of-range value adds no condition.
                if (i == iNonReplaceAttr)
                {
                    // This is the non-replace attribute, so include condition
                    // checking (i.e. fail on update)
                    request.WithExpected(
                        new UpdateCondition().WithName(to_managed(ppAttrs[i])).WithExists(
                        false));

                }

                request.Attribute.Add(
                        new ReplaceableAttribute().WithName(to_managed(ppAttrs[i])).WithValue(
                        to_managed(ppAttrs[i + 1])).WithReplace(true));
            }

            mSDBClient.PutAttributes(request);

        }
        catch (Exception exc)
        {
            StoreLastError(exc);
        }
    }

    /// <summary>
    /// Update an Amazon SimpleDB item
    /// </summary>
    /// <param name="pszwItemName">[in] unicode name of the item to update</param>
    /// <param name="iAttr">[in] number of attributes specified in the pszwAttrs
    ///                     array; unicode strings are specified pair wise
    ///                     (key, attributeValue)</param>
    /// <param name="ppAttrs">[in] unicode attributes to replace or add in the specified item</param>
    public unsafe void SDBUpdateItem(
        char* pszwItemName,
        int iAttr,
        char** ppAttrs)
    {
        int i;
        PutAttributesRequest request = null;
        ClearLastError();

        try
        {
            CheckSDB();
            // Sends one PutAttributes per pair, so a failure partway leaves the earlier pairs
            // already written.
            for (i = 0; i < iAttr * 2; i += 2)
            {
                request = new PutAttributesRequest();
                request.WithDomainName(mSDBDomain).WithItemName(to_managed(pszwItemName));

                request.Attribute.Add(
                        new ReplaceableAttribute().WithName(to_managed(ppAttrs[i])).WithValue(
                        to_managed(ppAttrs[i + 1])).WithReplace(true));

                mSDBClient.PutAttributes(request);
            }

        }
        catch (Exception exc)
        {
            this.StoreLastError(exc);
        }
    }

    /// <summary>
    /// Get an Amazon SimpleDB item
    /// </summary>
    /// <param name="pszwItemName">[in] unicode name of the item retrieve</param>
    /// <param name="piAttr">[out] number of attributes specified in the ppAttrs
    ///                      array; unicode strings are specified pair wise
    ///                      (key, attributeValue)</param>
    /// <param name="ppAttrs">[out] unicode array of attributes in the specified item</param>
    unsafe public void SDBGetItem(
        char* pszwItemName,
        int* piAttr,
        char** ppAttrs)
    {
        int i;
        GetAttributesRequest request = null;
        GetAttributesResponse response = null;
        GetAttributesResult result = null;
        Amazon.SimpleDB.Model.Attribute attr;
        string dataValue;
        string dataName;
        ClearLastError();

        try
        {
            CheckSDB();
            request = new GetAttributesRequest();
            request.WithDomainName(mSDBDomain).WithItemName(to_managed(pszwItemName)).WithConsistentRead(
                true);
            response = mSDBClient.GetAttributes(request);
            result = response.GetAttributesResult;

            // Written before the limit checks, so on the error path piAttr still holds the
            // service's count while ppAttrs is only partly filled.
            piAttr[0] = result.Attribute.Count;

            if (result.Attribute.Count > 64)
            {
                throw new Exception("Too many attributes detected in SDBGetItem()");
            }

            if (result.Attribute.Count > 0)
            {
                for (i = 0; i < result.Attribute.Count; i++)
                {
                    attr = result.Attribute[i];

                    dataName = attr.Name;

                    dataValue = attr.Value;

                    // 255 chars plus the terminator fill the 256-char buffer exactly.
                    if (dataName.Length > 255)
                    {
                        throw new Exception("Atribute name too large in SDBGetItem()");
                    }
                    CRTWrapper.wcscpy_s(ppAttrs[i * 2], 256, to_native(dataName));

                    if (dataValue.Length > 255)
                    {
                        throw new Exception("Atribute value too large in SDBGetItem()");
                    }
                    CRTWrapper.wcscpy_s(ppAttrs[(i * 2) + 1], 256, 
                        to_native(dataValue));
                }
            }

        }
        catch (Exception exc)
        {
            StoreLastError(exc);
        }

    }

    /// <summary>
    /// Check if an Amazon SimpleDB item exists
    /// </summary>
    /// <param name="pszwItemName">[in] unicode name of the item retrieve</param>
    /// <returns>1 if the item exists, 0 if the item does not exist</returns>
    public unsafe int SDBDoesItemExist(
        char* pszwItemName)
    {
        GetAttributesResult result;
        GetAttributesResponse response = null;
        GetAttributesRequest request = null;
        ClearLastError();

        try
        {
            CheckSDB();
            request = new GetAttributesRequest();
            request.WithDomainName(mSDBDomain).WithItemName(to_managed(pszwItemName)).WithConsistentRead(
                true);
            // Any exception from GetAttributes is kept as the last error. Unlike
            // S3DoesObjectExist, nothing is cleared, so a 0 may come with HasError() == 1.
            response = mSDBClient.GetAttributes(request);
            result = response.GetAttributesResult;

            if (result.Attribute.Count == 0)
            {
                // This should never happen, as SimpleDB has a policy of never returning
                // an item with no attributes, but for robustness, return failure if
                // no attributes (GetAttributes throws ItemDoesNotExist if domain
                // does not exist or item does not exist).
                return (0);
            }

            // The item exists, return SUCCESS
            return (1);
        }
        catch (Exception err)
        {
            StoreLastError(err);
            return (0);
        }
    }

    /// <summary>
    /// Sends an email
    /// </summary>
    /// <param name="userEmail">
    /// the users email address
    /// </param>
    /// <param name="syncID">
    /// the users sync ID
    /// </param>
    /// <param name="body">
    /// the template for the email body
    /// </param>
    /// <param name="subject">
    /// the email subject
    /// </param>
    unsafe public void EmailSyncIDToUser(
    char* userEmail,
    char* syncID,
    char* body,
    char* subject)
    {
        List<string> toAddressList;
        Destination destination = null;
        Content contentSubject = null;
        string emailText;
        Content contentText = null;
        Body bodyEmail = null;
        Message email = null;
        SendEmailRequest sendRequest = null;

        ClearLastError();

        try
        {
            // Create a list for the recipient's email address
            toAddressList = new List<string>();

            // Add the user's email address
            toAddressList.Add(to_managed(userEmail));

            // Attach the list to a destination
            destination = new Destination();
            destination.ToAddresses = toAddressList;

            // Set the content of the email message
            contentSubject = new Content(to_managed(subject));

            // Set the email message text
            emailText = to_managed(body);
            // Replaces every case-sensitive occurrence of the token. A body without "[syncID]" is
            // sent unchanged.
            emailText = emailText.Replace("[syncID]", to_managed(syncID));

            // Set the email message body
            contentText = new Content(emailText);
            bodyEmail = new Body(contentText);

            // Create the email object, assemble the various parts already assembled
            email = new Message(contentSubject, bodyEmail);

            // Create the request itself, include the Jabber email address for
            // the "source", include the user's verified email (otherwise won't send)
            // and finally, attach the Destination and the Message
            sendRequest = new SendEmailRequest().WithSource("do-not-reply@sender.example").WithDestination(
                destination).WithMessage(email);

            // Execute the email operation
            mSimpleEmailClient.SendEmail(sendRequest);
        }
        catch (Exception exc)
        {
            StoreLastError(exc);
        }
    }

    /// <summary>
    /// Check if the last AWS API call produced an error
    /// </summary>
    /// <returns>0 if the last AWS API succeeded, 1 if it failed</returns>
    public int HasError()
    {
        if (mLastError != null)
        {
            return (1);
        }
        else
        {
            return (0);
        }
    }

    /// <summary>
    /// Check if an exception is caused due to a missing file
    /// </summary>
    /// <param name="e">[in] the exception to check</param>
    /// <returns>true if the exception was caused due to a mssing file, else false</returns>
    private bool is_fileNotFoundError(Exception e)
    {
        if (e is FileNotFoundException)
        {
            return (true);
        }

        return (false);
    }

    /// <summary>
    /// Check if an exception is caused due to an Amazon S3 error
    /// </summary>
    /// <param name="e">[in] the exception to check</param>
    /// <returns>true if the exception was caused due to an Amazon S3 error, else false</returns>
    private bool is_amazonS3Error(Exception e)
    {
        if (e is AmazonS3Exception)
        {
            return (true);
        }

        return (false);
    }

    /// <summary>
    /// Saves an exception in the mLastError member
    /// </summary>
    /// <param name="exception">
    /// the exception to save
    /// </param>
    private void StoreLastError(
        Exception exception)
    {
        mLastError = exception;
    }

    /// <summary>
    /// Clear the stored exception
    /// </summary>
    private void ClearLastError()
    {
        mLastError = null;
    }

    /// <summary>
    /// Convert a native unicode string to a managed string
    /// </summary>
    private unsafe string to_managed(char* pszw)
    {
        // Passes the address of the local pointer because MarshalFromNative takes a char**.
        return mMarshalContext.MarshalFromNative(&pszw);
    }

    /// <summary>
    /// Convert a managed string to a native unicode string, freed when the bridge is disposed
    /// </summary>
    private unsafe char* to_native(string str)
    {
        // Each call adds a native allocation to the context's clean-up list. Memory grows with
        // every call until the bridge is disposed.
        return mMarshalContext.MarshalToNative(str);
    }

    /// <summary>
    /// Validate the AmazonS3 Connection
    /// </summary>
    private void CheckS3()
    {
        if (mS3Client == null)
        {
            throw new Exception("S3 Client is null - check initialization code!");
        }
    }

    /// <summary>
    /// Validate the Amazon SimpleDB connection
    /// </summary>
    private void CheckSDB()
    {
        if (mSDBClient == null)
        {
            throw new Exception("SDB Client is null - check initialization code!");
        }
    }

    /// <summary>
    /// Simulate a not found error from a forbidden error. This is on
    /// the theory that some buckets will be forbidden (due to production
    /// policy) to HEAD Object, but not to LIST a missing item.
    /// </summary>
    /// <param name="base">[in] the exception to map to a NOT_FOUND exception</param>
    /// <returns>the not_found exception</returns>
    private AmazonS3Exception make_httpNotFound_from_httpAccessDenied(AmazonS3Exception @base)
    {
        AmazonS3Exception notfoundError = new AmazonS3Exception(
        "The specified key does not exist (mapped)", 
        HttpStatusCode.NotFound, 
        "NoSuchKey", 
        @base.RequestId, 
        @base.HostId, 
        @base.XML, 
        @base.S3RequestAddress, 
        @base.ResponseHeaders);

        return notfoundError;
    }



    #region IDisposable Members

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Dispose(false) releases nothing, so the clients and native strings are freed only
            // through an explicit Dispose().
            ReleaseResources();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion
}
