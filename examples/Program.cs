// Plays the native caller of ManagedBridge: every string goes in by pointer, and what comes back
// is copied into 256-character buffers. Usage: Example <file to upload> <e-mail address>
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Main returns 2 when it is not given exactly two arguments and 0 otherwise, even when bridge
/// calls fail; a failure shows only as "HasError() 1" in the printed lines.
/// </summary>
internal static class Program
{
    private static unsafe int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example <file to upload> <e-mail address>");
            return (2);
        }

        // S3GetObject writes the downloaded object to this path in the temp folder. The tests show
        // that an existing file there is replaced, so a second run overwrites the first run's
        // download.
        string downloadPath = Path.Combine(Path.GetTempPath(), "managedbridge-example-download.txt");
        char* key = Native("example/upload.txt");
        char* item = Native("example-item");
        char* renamedItem = Native("example-item-renamed");
        // A single 256-character buffer serves two calls: S3PutObject fills it with the upload
        // date, and S3GetObjectModDate later refills it with the object's modification date.
        char* date = Buffer();
        // 128 buffers hold at most 64 name/value pairs. The tests show that SDBGetItem sets the
        // error flag when an item has more than 64 attributes.
        char** pairs = Buffers(128);
        int count = 0;

        // Disposing the bridge when the block ends releases whatever it holds, even if a call
        // inside throws.
        using (ManagedBridge bridge = new ManagedBridge())
        {
            bridge.Connect(Native("example-public-key"), Native("example-private-key"),
                Native("managedbridge-example"), Native("managedbridge-example"));
            // Each Report runs after its call, because HasError describes the latest call. The
            // tests show that the next call to succeed clears it.
            Report(bridge, "Connect", "");

            bridge.S3PutObject(key, Native(args[0]), date);
            Report(bridge, "S3PutObject", "Date " + new string(date));
            // S3DoesObjectExist returns an int, 1 or 0, which Report prints through
            // object.ToString.
            Report(bridge, "S3DoesObjectExist", bridge.S3DoesObjectExist(key));
            bridge.S3GetObjectModDate(key, date);
            Report(bridge, "S3GetObjectModDate", new string(date));
            bridge.S3GetObject(key, Native(downloadPath));
            // The file is read only when the get succeeded; otherwise the path may hold no file or
            // an earlier run's download.
            Report(bridge, "S3GetObject", bridge.HasError() == 0 ? File.ReadAllText(downloadPath).TrimEnd() : "");
            bridge.S3DeleteObject(key);
            Report(bridge, "S3DeleteObject", "");
            // After the delete, this should print 0.
            Report(bridge, "S3DoesObjectExist", bridge.S3DoesObjectExist(key));

            // Pairs are passed flat as name, value, name, value, so a count of 2 means four
            // strings.
            bridge.SDBCreateItem(item, 2, Natives("owner", "example", "state", "new"), 0);
            Report(bridge, "SDBCreateItem", "owner=example state=new");
            bridge.SDBUpdateItem(item, 1, Natives("state", "done"));
            Report(bridge, "SDBUpdateItem", "state=done");
            bridge.SDBGetItem(item, &count, pairs);
            string read = "";
            // The loop reads count * 2 strings, one name and one value per attribute, and reads
            // none when the get failed, since count and the buffers are then not to be relied on.
            for (int i = 0; i < count * 2 && bridge.HasError() == 0; i += 2)
            {
                read += new string(pairs[i]) + "=" + new string(pairs[i + 1]) + " ";
            }
            Report(bridge, "SDBGetItem", count + " attributes: " + read);
            bridge.SDBRenameItem(item, renamedItem);
            Report(bridge, "SDBRenameItem", "");
            Report(bridge, "SDBDoesItemExist(old name)", bridge.SDBDoesItemExist(item));
            Report(bridge, "SDBDoesItemExist(new name)", bridge.SDBDoesItemExist(renamedItem));
            bridge.SDBDeleteItem(renamedItem);
            Report(bridge, "SDBDeleteItem", "");

            // The body contains [syncID]. The tests show that the bridge replaces it with the ID
            // given here, so the message reads "Your sync ID is SYNC-0001.".
            bridge.EmailSyncIDToUser(Native(args[1]), Native("SYNC-0001"),
                Native("Your sync ID is [syncID]."), Native("Your sync ID"));
            Report(bridge, "EmailSyncIDToUser", "to " + args[1]);
        }

        return (0);
    }

    /// <summary>
    /// Prints the call's name, the result (or a note) and the error flag that the call left behind.
    /// </summary>
    private static void Report(ManagedBridge bridge, string call, object result)
    {
        Console.WriteLine(call + ": " + result + " HasError() " + bridge.HasError());
    }

    // The native side's strings and buffers; the process frees them when it ends
    private static unsafe char* Native(string text)
    {
        // The copy is UTF-16 with a trailing '\0'. That is the form in which the bridge reads its
        // char* arguments.
        return (char*)Marshal.StringToHGlobalUni(text);
    }

    private static unsafe char* Buffer()
    {
        // The buffer holds 256 characters, which is 255 of text plus the terminator. Writing '\0'
        // first makes an unfilled buffer read as an empty string.
        char* buffer = (char*)Marshal.AllocHGlobal(256 * sizeof(char));
        buffer[0] = '\0';
        return buffer;
    }

    private static unsafe char** Buffers(int count)
    {
        // An array of pointers, each aimed at its own 256-character buffer. This is the layout
        // SDBGetItem fills, one string per slot.
        char** buffers = (char**)Marshal.AllocHGlobal(count * sizeof(char*));
        for (int i = 0; i < count; i++)
        {
            buffers[i] = Buffer();
        }
        return buffers;
    }

    private static unsafe char** Natives(params string[] texts)
    {
        // Builds the pointer array for name/value lists, with one native string per element in the
        // order given.
        char** strings = (char**)Marshal.AllocHGlobal(texts.Length * sizeof(char*));
        for (int i = 0; i < texts.Length; i++)
        {
            strings[i] = Native(texts[i]);
        }
        return strings;
    }
}
