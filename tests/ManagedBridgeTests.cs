using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

// Each test calls ManagedBridge as its native caller does, against the stand-in's data in a
// folder of the tests' own.
public unsafe class ManagedBridgeTests : IDisposable
{
    /// <summary>
    /// Evaluated once per test process. The random suffix keeps this run from seeing objects, items
    /// or mail left by earlier runs.
    /// </summary>
    private static readonly string StubRoot =
        Path.Combine(Path.GetTempPath(), "managedbridge-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Every HGlobal block this instance allocates, whether string or pointer array, is recorded
    /// here so that Dispose can free it.
    /// </summary>
    private readonly List<IntPtr> mNative = new List<IntPtr>();
    private readonly ManagedBridge mBridge = new ManagedBridge();

    static ManagedBridgeTests()
    {
        // StubStore reads this variable on every call, so it must be set before any bridge touches
        // a service. A static constructor runs before the first instance is built.
        Environment.SetEnvironmentVariable("AWS_STUB_ROOT", StubRoot);
    }

    public ManagedBridgeTests()
    {
        mBridge.Connect(W("public"), W("private"), W("bucket"), W("domain"));
    }

    public void Dispose()
    {
        mBridge.Dispose();
        // The native memory is freed only after the bridge is disposed, so nothing that still
        // points into it is used afterwards.
        mNative.ForEach(Marshal.FreeHGlobal);
    }

    private char* W(string text)
    {
        IntPtr native = Marshal.StringToHGlobalUni(text);
        mNative.Add(native);
        return (char*)native;
    }

    private char** Pairs(params string[] texts)
    {
        IntPtr array = Marshal.AllocHGlobal(texts.Length * sizeof(char*));
        mNative.Add(array);
        for (int i = 0; i < texts.Length; i++)
        {
            ((char**)array)[i] = W(texts[i]);
        }
        return (char**)array;
    }

    private string LocalFile(string name, string text)
    {
        string path = Path.Combine(StubRoot, name);
        File.WriteAllText(path, text);
        return path;
    }

    private string[] GetItem(string item)
    {
        // Each of the 128 buffers is 255 spaces plus the terminator, which makes 256 characters.
        // That matches the example program's buffers and gives room for 64 name/value pairs.
        char** buffers = Pairs(Enumerable.Repeat(new string(' ', 255), 128).ToArray());
        // count starts at -1. If a call succeeds without setting it, Enumerable.Range throws and
        // the test fails.
        int count = -1;
        mBridge.SDBGetItem(W(item), &count, buffers);
        // After a failed call this returns an empty array and leaves the buffers unread.
        return Enumerable.Range(0, mBridge.HasError() == 0 ? count * 2 : 0)
            .Select(i => new string(buffers[i])).ToArray();
    }

    [Fact]
    public void Connect_MakesS3AndSdbClientsOnlyWhenNamed_AndSesAlways()
    {
        using ManagedBridge bridge = new ManagedBridge();
        // Both the bucket and the domain are null. The asserts that follow show that the S3 and
        // SimpleDB calls then set the error flag, while e-mail still works.
        bridge.Connect(W("public"), W("private"), null, null);
        Assert.Equal(0, bridge.HasError());

        Assert.Equal(0, bridge.S3DoesObjectExist(W("any")));
        Assert.Equal(1, bridge.HasError());
        Assert.Equal(0, bridge.SDBDoesItemExist(W("any")));
        Assert.Equal(1, bridge.HasError());
        bridge.EmailSyncIDToUser(W("connect@example.com"), W("1"), W("[syncID]"), W("s"));
        Assert.Equal(0, bridge.HasError());

        // Connect can be called again on the same bridge. Naming a bucket now makes S3 calls work,
        // and a missing key gives 0 with no error.
        bridge.Connect(W("public"), W("private"), W("bucket"), null);
        Assert.Equal(0, bridge.S3DoesObjectExist(W("any")));
        Assert.Equal(0, bridge.HasError());
    }

    [Fact]
    public void S3PutObject_StoresFileAndCopiesDate_OrFailsOnMissingFile()
    {
        // 255 spaces plus the terminator give the 256-character buffer that the date is copied
        // into.
        char* date = W(new string(' ', 255));
        mBridge.S3PutObject(W("put"), W(LocalFile("put.txt", "put")), date);
        Assert.Equal(0, mBridge.HasError());
        // The date is parsed and accepted if it lies within a minute either side of the current
        // time. This allows for clock reads between the call and the check.
        Assert.InRange(DateTime.Parse(new string(date)).ToUniversalTime(),
            DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(1, mBridge.S3DoesObjectExist(W("put")));

        // A missing local file makes the upload fail. A null date buffer is passed, since nothing
        // is expected back.
        mBridge.S3PutObject(W("missing"), W(Path.Combine(StubRoot, "no-such-file")), null);
        Assert.Equal(1, mBridge.HasError());
    }

    [Fact]
    public void S3GetObject_ReplacesFileAtPath()
    {
        mBridge.S3PutObject(W("get"), W(LocalFile("get.txt", "stored")), null);
        // An in-place write of "stored" would leave "storedand longer text". Reading back exactly
        // "stored" shows that the file was replaced.
        string target = LocalFile("get-target.txt", "older and longer text");

        mBridge.S3GetObject(W("get"), W(target));

        Assert.Equal(0, mBridge.HasError());
        Assert.Equal("stored", File.ReadAllText(target));
    }

    [Fact]
    public void S3GetObjectModDate_CopiesLastModified()
    {
        char* date = W(new string(' ', 255));
        mBridge.S3PutObject(W("dated"), W(LocalFile("dated.txt", "dated")), null);

        mBridge.S3GetObjectModDate(W("dated"), date);

        Assert.Equal(0, mBridge.HasError());
        Assert.InRange(DateTime.Parse(new string(date)).ToUniversalTime(),
            DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
    }

    [Fact]
    public void S3DoesObjectExist_IsOneForStoredKey_AndZeroWithNoErrorForMissingKey()
    {
        mBridge.S3PutObject(W("exists"), W(LocalFile("exists.txt", "x")), null);
        Assert.Equal(1, mBridge.S3DoesObjectExist(W("exists")));
        Assert.Equal(0, mBridge.HasError());

        // A missing key is a normal answer here, 0 with no error, unlike S3GetObject on a missing
        // key, which sets the error flag.
        Assert.Equal(0, mBridge.S3DoesObjectExist(W("never-stored")));
        Assert.Equal(0, mBridge.HasError());
    }

    [Fact]
    public void S3DeleteObject_RemovesObject()
    {
        mBridge.S3PutObject(W("deleted"), W(LocalFile("deleted.txt", "x")), null);

        mBridge.S3DeleteObject(W("deleted"));

        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(0, mBridge.S3DoesObjectExist(W("deleted")));
    }

    [Fact]
    public void SDBCreateItem_StoresPairs_AndSecondCreateFailsLeavingItem()
    {
        mBridge.SDBCreateItem(W("created"), 2, Pairs("id", "1", "state", "new"), 0);
        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(new[] { "id", "1", "state", "new" }, GetItem("created"));

        // A second create of the same item fails, and its stored pairs stay as they were.
        mBridge.SDBCreateItem(W("created"), 2, Pairs("id", "2", "state", "other"), 0);
        Assert.Equal(1, mBridge.HasError());
        Assert.Equal(new[] { "id", "1", "state", "new" }, GetItem("created"));

        // This create also fails with pairs in the other order and 2 as the last argument, and the
        // item is again unchanged.
        mBridge.SDBCreateItem(W("created"), 2, Pairs("state", "other", "id", "2"), 2);
        Assert.Equal(1, mBridge.HasError());
        Assert.Equal(new[] { "id", "1", "state", "new" }, GetItem("created"));
    }

    [Fact]
    public void SDBUpdateItem_ReplacesNamedValues()
    {
        mBridge.SDBCreateItem(W("updated"), 2, Pairs("id", "1", "state", "new"), 0);

        // Only "state" is replaced; "id" keeps its value and its place.
        mBridge.SDBUpdateItem(W("updated"), 1, Pairs("state", "done"));

        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(new[] { "id", "1", "state", "done" }, GetItem("updated"));
    }

    [Fact]
    public void SDBGetItem_ReturnsCountAndPairs()
    {
        mBridge.SDBCreateItem(W("read"), 2, Pairs("a", "x", "b", "y"), 0);

        string[] pairs = GetItem("read");

        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(new[] { "a", "x", "b", "y" }, pairs);
    }

    [Fact]
    public void SDBGetItem_FailsOnMoreThan64AttributesOrTooLongValue()
    {
        // 65 pairs make 130 strings, one pair more than GetItem's 128 buffers. Writing succeeds;
        // only the read fails.
        string[] pairs = Enumerable.Range(0, 65).SelectMany(i => new[] { "name" + i, "value" }).ToArray();
        mBridge.SDBUpdateItem(W("wide"), 65, Pairs(pairs));
        Assert.Equal(0, mBridge.HasError());
        GetItem("wide");
        Assert.Equal(1, mBridge.HasError());

        // A 256-character value needs 257 characters with its terminator, one more than a buffer
        // holds.
        mBridge.SDBUpdateItem(W("long"), 1, Pairs("name", new string('v', 256)));
        GetItem("long");
        Assert.Equal(1, mBridge.HasError());
    }

    [Fact]
    public void SDBDoesItemExist_IsOneForStoredItem_AndZeroForMissingItem()
    {
        mBridge.SDBCreateItem(W("present"), 1, Pairs("id", "1"), 0);

        Assert.Equal(1, mBridge.SDBDoesItemExist(W("present")));
        Assert.Equal(0, mBridge.SDBDoesItemExist(W("absent")));
        Assert.Equal(0, mBridge.HasError());
    }

    [Fact]
    public void SDBRenameItem_MovesAttributesToNewName()
    {
        mBridge.SDBCreateItem(W("old-name"), 2, Pairs("id", "1", "state", "new"), 0);

        mBridge.SDBRenameItem(W("old-name"), W("new-name"));

        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(0, mBridge.SDBDoesItemExist(W("old-name")));
        Assert.Equal(new[] { "id", "1", "state", "new" }, GetItem("new-name"));

        // the new item cannot be written: the old one stays
        Directory.CreateDirectory(Path.Combine(StubRoot, "sdb", "domain", "unwritable"));
        mBridge.SDBRenameItem(W("new-name"), W("unwritable"));
        Assert.Equal(1, mBridge.HasError());
        Assert.Equal(new[] { "id", "1", "state", "new" }, GetItem("new-name"));
    }

    [Fact]
    public void SDBDeleteItem_RemovesItem()
    {
        mBridge.SDBCreateItem(W("removed"), 1, Pairs("id", "1"), 0);

        mBridge.SDBDeleteItem(W("removed"));

        Assert.Equal(0, mBridge.HasError());
        Assert.Equal(0, mBridge.SDBDoesItemExist(W("removed")));
    }

    [Fact]
    public void EmailSyncIDToUser_SendsBodyWithSyncIdToAddress()
    {
        mBridge.EmailSyncIDToUser(W("mail@example.com"), W("SYNC-42"), W("Your ID: [syncID]."), W("Sync ID"));

        Assert.Equal(0, mBridge.HasError());
        // The mailbox is shared with other tests, such as the Connect test's message. So the mail
        // is picked out by its To line and must be the only one.
        string mail = Directory.GetFiles(Path.Combine(StubRoot, "mailbox"))
            .Select(File.ReadAllText).Single(text => text.Contains("To: mail@example.com"));
        Assert.Contains("From: do-not-reply@sender.example", mail);
        Assert.Contains("Subject: Sync ID", mail);
        // The body follows the blank line that ends the headers, and [syncID] has been replaced by
        // SYNC-42.
        Assert.EndsWith("\r\n\r\nYour ID: SYNC-42.", mail);
    }

    [Fact]
    public void HasError_IsClearedByNextCallThatSucceeds()
    {
        // Getting a key that was never stored sets the error flag.
        mBridge.S3GetObject(W("not-there"), W(Path.Combine(StubRoot, "not-there.txt")));
        Assert.Equal(1, mBridge.HasError());

        // A call that succeeds, even one that answers 0, clears the flag.
        mBridge.SDBDoesItemExist(W("any"));
        Assert.Equal(0, mBridge.HasError());
    }
}
