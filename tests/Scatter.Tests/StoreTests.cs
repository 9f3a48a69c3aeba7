/*
 * Integration tests of the native store through ScatterDataNative. Each test gets a new data
 * folder under the system temp path with a .temp folder inside, and it configures the store on
 * that folder. It then adds files the way the app does and checks listings, sizes and files on
 * disk after labelling, renaming, shrinking and outside edits. Some tests configure the store
 * again mid-way with lower limits to set off age and size pruning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Drarovia.Scatter;
using Xunit;

/// <summary>
/// The storage jobs, through ScatterDataNative as DataModel calls it. The native store is one
/// global state, so these tests stay in one class and run one at a time.
/// </summary>
public class StoreTests : IDisposable
{
    /// <summary>
    /// Ages are in seconds, like Configuration's MaxInboxAge and MaxTrashAge.
    /// </summary>
    private const long Hour = 60 * 60;
    private const long Day = 60 * 60 * 24;
    private const long Year = 60 * 60 * 24 * 365;
    private readonly string dataDir = Path.Combine(Path.GetTempPath(), "scatter-test-" + Guid.NewGuid());
    private readonly string tempDir;

    public StoreTests()
    {
        tempDir = Path.Combine(dataDir, ".temp");
        Directory.CreateDirectory(tempDir);
        Configure();
    }

    public void Dispose()
    {
        Directory.Delete(dataDir, true);
    }

    /// <summary>
    /// Inbox and Trash are paired with their maximum ages. The three size limits default to a
    /// thousand gigabytes, so nothing is pruned by size unless a test lowers them. The next label
    /// list begins with Trash, and the shrink test checks that Trash goes first when the store is
    /// over its size.
    /// </summary>
    private void Configure(long maxInboxAge = Year, long maxTrashAge = Year, long maxSize = 1000L * 1000 * 1000 * 1000)
    {
        ScatterDataNative.Configure(dataDir, "", tempDir,
            new[] { DataLabel.FOLDER_INBOX.Path, DataLabel.FOLDER_TRASH.Path },
            new[] { maxInboxAge, maxTrashAge },
            new[] { DataLabel.FOLDER_TRASH.Path, DataLabel.FOLDER_INBOX.Path, "" },
            maxSize, maxSize, maxSize);
    }

    /// <summary>
    /// Adds each file as DataModel.AddFiles does: written to the temp folder, taken in, labelled.
    /// </summary>
    private IList<DataItem> Add(params (string name, string content)[] files)
    {
        // Each file is first written under a unique tmp- name in the temp folder, keeping only its
        // extension. The visible name travels separately, and the extension without its dot
        // becomes the type.
        var tempPaths = files.Select(f => Path.Combine(tempDir, "tmp-" + Guid.NewGuid() + Path.GetExtension(f.name))).ToList();
        for (int i = 0; i < files.Length; i++)
        {
            File.WriteAllText(tempPaths[i], files[i].content);
        }
        var items = ScatterDataNative.AddFiles(tempPaths, files.Select(f => f.name).ToList(),
            files.Select(f => Path.GetExtension(f.name).TrimStart('.')).ToList());
        // Every added item gets the device, user-source and Inbox labels, one list per item in the
        // same order as the items.
        ScatterDataNative.SetLabels(items, items.Select(i => (IList<DataLabel>)new List<DataLabel>
            { DataLabel.DeviceLabel, DataLabel.SOURCE_USER, DataLabel.FOLDER_INBOX }).ToList());
        return items;
    }

    private static string[] Names(DataLabel label, string pattern = "")
    {
        return ScatterDataNative.ListContentItems(label.Path, pattern).Select(i => i.VisibleFileName).ToArray();
    }

    private static ICollection<string> Ids(params DataItem[] items)
    {
        return items.Select(i => i.FileId).ToList();
    }

    private string[] ContentFiles()
    {
        // Dot files are filtered out; they are the same files the store skips, as the
        // outside-changes test checks with .hidden.
        return Directory.GetFiles(dataDir).Select(Path.GetFileName).Where(n => !n.StartsWith(".")).ToArray();
    }

    [Fact]
    public void AddedFilesListInInboxNewestFirstWithTheirContentMovedIn()
    {
        Add(("a.txt", "12345"));
        // The pause separates the two add times, so the newest-first order is certain.
        Thread.Sleep(20);
        Add(("b.png", "1234567"));

        Assert.Equal(new[] { "b.png", "a.txt" }, Names(DataLabel.FOLDER_INBOX));
        Assert.Equal(new[] { "7 B", "5 B" }, ScatterDataNative.ListContentItems(DataLabel.FOLDER_INBOX.Path, "").Select(i => i.SizeString));
        Assert.Empty(Directory.GetFiles(tempDir));
        Assert.Equal(2, ContentFiles().Length);
        Assert.Contains(ContentFiles(), n => n.EndsWith(".png"));
        // OverallSize sums the content bytes, 5 + 7 = 12, and the temp folder is empty because
        // both files were moved into the data folder.
        Assert.Equal(12, ScatterDataNative.OverallSize);
    }

    [Fact]
    public void ClipboardLabelsWithoutAFolderStillListInInbox()
    {
        var tempPath = Path.Combine(tempDir, "tmp-clip.txt");
        File.WriteAllText(tempPath, "copied");
        // The item has an empty visible name and no Folder label, yet it still lists under Inbox;
        // listing by the bare group Type also matches its child Type/Text.
        var items = ScatterDataNative.AddFiles(new[] { tempPath }, new[] { "" }, new[] { "txt" });
        ScatterDataNative.SetLabels(items, new IList<DataLabel>[] { new List<DataLabel> { DataLabel.DeviceLabel, DataLabel.SOURCE_CLIPBOARD, DataLabel.TYPE_TEXT } });

        Assert.Single(Names(DataLabel.FOLDER_INBOX));
        Assert.Single(Names(DataLabel.SOURCE_CLIPBOARD));
        Assert.Single(Names(DataLabel.Create("Type")));
        var labels = ScatterDataNative.GetAllUserLabels();
        Assert.Contains(DataLabel.SOURCE_CLIPBOARD, labels);
        Assert.Contains(DataLabel.DeviceLabel, labels);
    }

    [Fact]
    public void SearchMatchesNamesAndTheTextOfTextItemsIgnoringCase()
    {
        Add(("notes.txt", "Hello World"), ("photo.png", "World"));

        Assert.Equal(new[] { "photo.png" }, Names(DataLabel.FOLDER_INBOX, "PHOTO"));
        Assert.Equal(new[] { "notes.txt" }, Names(DataLabel.FOLDER_INBOX, "world"));
        Assert.Empty(Names(DataLabel.FOLDER_INBOX, "nowhere"));
        Assert.Empty(Names(DataLabel.FOLDER_ARCHIVE, "notes"));
    }

    [Fact]
    public void FolderLabelsMoveItemsAndOtherLabelsLeaveTheFolder()
    {
        var item = Add(("a.txt", "a"))[0];

        // Folder labels exclude each other: adding Archive drops Inbox, and adding Trash drops
        // Archive. Removing a non-folder label leaves the folder alone, and removing Trash with no
        // folder left puts the item back under Inbox.
        ScatterDataNative.AddLabel(Ids(item), DataLabel.FOLDER_ARCHIVE);
        Assert.Empty(Names(DataLabel.FOLDER_INBOX));
        Assert.Single(Names(DataLabel.FOLDER_ARCHIVE));

        ScatterDataNative.AddLabel(Ids(item), DataLabel.FOLDER_TRASH);
        Assert.Empty(Names(DataLabel.FOLDER_ARCHIVE));
        Assert.Single(Names(DataLabel.FOLDER_TRASH));

        ScatterDataNative.RemoveLabel(Ids(item), DataLabel.SOURCE_USER);
        Assert.Empty(Names(DataLabel.SOURCE_USER));
        Assert.Single(Names(DataLabel.FOLDER_TRASH));

        ScatterDataNative.RemoveLabel(Ids(item), DataLabel.FOLDER_TRASH);
        Assert.Single(Names(DataLabel.FOLDER_INBOX));
    }

    [Fact]
    public void EmptyingTrashDeletesItsContentAndLowersTheSize()
    {
        var items = Add(("keep.txt", "123"), ("drop.txt", "12345"));
        ScatterDataNative.AddLabel(Ids(items[1]), DataLabel.FOLDER_TRASH);

        // Shrinking Trash deletes its items' content files, so the total drops from 3 + 5 = 8
        // bytes to 3.
        ScatterDataNative.ShrinkLabel(DataLabel.FOLDER_TRASH);

        Assert.Empty(Names(DataLabel.FOLDER_TRASH));
        Assert.Equal(new[] { "keep.txt" }, Names(DataLabel.FOLDER_INBOX));
        Assert.Single(ContentFiles());
        Assert.Equal(3, ScatterDataNative.OverallSize);
    }

    [Fact]
    public void RenamedAndRedatedItemsKeepTheirNewNameAndDate()
    {
        var items = Add(("old.txt", "a"), ("other.txt", "b"));
        var renamed = items[0];

        ScatterDataNative.RenameItem(renamed, "new.txt", "txt");
        // Listing order follows the item's date, not the order of adding: a date one day ahead
        // puts new.txt first, and date 0 puts it last.
        ScatterDataNative.RedateItem(renamed, DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds());

        Assert.Equal(new[] { "new.txt", "other.txt" }, Names(DataLabel.FOLDER_INBOX));
        ScatterDataNative.RedateItem(renamed, 0);
        Assert.Equal(new[] { "other.txt", "new.txt" }, Names(DataLabel.FOLDER_INBOX));
    }

    [Fact]
    public void LabelsAreCreatedRenamedMovedAndDeletedWithTheirChildren()
    {
        var work = DataLabel.Create("Folder/Work");
        var sub = work.CreateChild("Sub");
        var tag = DataLabel.Create("Projects/Tag");
        ScatterDataNative.CreateLabels(new[] { work, sub, tag, tag.CreateChild("Child") });
        var items = Add(("w.txt", "w"), ("s.txt", "s"));
        ScatterDataNative.AddLabel(Ids(items[0]), work);
        ScatterDataNative.AddLabel(Ids(items[1]), sub);
        ScatterDataNative.AddLabel(Ids(items[1]), tag.CreateChild("Child"));
        // Removing a parent label also takes its child off the item, so tag lists nothing. The
        // child is added back for the deletion step later.
        ScatterDataNative.RemoveLabel(Ids(items[1]), tag);
        Assert.Empty(Names(tag));
        ScatterDataNative.AddLabel(Ids(items[1]), tag.CreateChild("Child"));

        // RenameLabel changes only the store, so the test builds the renamed label with RenameTo.
        // Items under the child follow the rename, and no label path is left under the old name.
        ScatterDataNative.RenameLabel(work, "Job");
        var job = work.RenameTo("Job");
        Assert.Equal(new[] { "s.txt", "w.txt" }, Names(job).OrderBy(n => n));
        Assert.Equal(new[] { "s.txt" }, Names(job.CreateChild("Sub")));
        Assert.DoesNotContain(ScatterDataNative.GetAllUserLabels(), l => l.Path.StartsWith(work.Path));

        // Moving Sub out of Job takes s.txt with it, so Job then lists only w.txt.
        ScatterDataNative.MoveLabel(job.CreateChild("Sub"), DataLabel.Create("Folder/Sub"));
        Assert.Equal(new[] { "s.txt" }, Names(DataLabel.Create("Folder/Sub")));
        Assert.Equal(new[] { "w.txt" }, Names(job));

        // Deleting a label also deletes its children and takes those labels off items without
        // deleting the items. w.txt, left with no folder, lists under Inbox again, and Folder/Sub
        // is untouched.
        ScatterDataNative.DeleteLabel(job);
        ScatterDataNative.DeleteLabel(tag);
        Assert.Equal(new[] { "w.txt" }, Names(DataLabel.FOLDER_INBOX));
        Assert.Empty(Names(tag));
        var labels = ScatterDataNative.GetAllUserLabels();
        Assert.Contains(DataLabel.Create("Folder/Sub"), labels);
        Assert.DoesNotContain(labels, l => l.Path.StartsWith(job.Path) || l.Path.StartsWith(tag.Path));
    }

    [Fact]
    public void ShrinkDeletesItemsPastTheirAgeAndThenTheOldestTrashFirstPastTheSize()
    {
        var items = Add(("old.txt", "12345"), ("new.txt", "12345"));
        // old.txt is dated two hours back, and configuring the store with a one-hour Inbox age
        // drops it without any Shrink call.
        ScatterDataNative.RedateItem(items[0], DateTimeOffset.UtcNow.AddHours(-2).ToUnixTimeMilliseconds());
        Configure(maxInboxAge: Hour);
        Assert.Equal(new[] { "new.txt" }, Names(DataLabel.FOLDER_INBOX));

        // new.txt is left with 5 bytes, and two more files make 15 bytes against a 12-byte limit.
        // Shrink empties Trash first, which reaches 10 bytes, so Inbox keeps both of its items.
        Configure(maxSize: 12);
        var more = Add(("inbox.txt", "12345"), ("trash.txt", "12345"));
        ScatterDataNative.AddLabel(Ids(more[1]), DataLabel.FOLDER_TRASH);
        ScatterDataNative.Shrink();
        Assert.Empty(Names(DataLabel.FOLDER_TRASH));
        Assert.Equal(2, Names(DataLabel.FOLDER_INBOX).Length);

        // At 5 bytes the Inbox itself must shrink, oldest first: new.txt goes, and inbox.txt stays
        // at exactly the limit.
        Configure(maxSize: 5);
        ScatterDataNative.Shrink();
        Assert.Equal(new[] { "inbox.txt" }, Names(DataLabel.FOLDER_INBOX));
        Assert.Equal(5, ScatterDataNative.OverallSize);
    }

    [Fact]
    public void ChangesMadeInTheDataFolderAreTakenIn()
    {
        var items = Add(("changed.txt", "1"), ("removed.txt", "2"));
        var contentFiles = Directory.GetFiles(dataDir).Where(p => !Path.GetFileName(p).StartsWith(".")).OrderBy(p => p).ToArray();
        // With no watched paths and nothing touched, the scan reports no change.
        Assert.False(ScatterDataNative.CheckIfExternallyModified(new List<string>()));

        var changedPath = contentFiles.Single(p => File.ReadAllText(p) == "1");
        File.WriteAllText(changedPath, "longer");
        File.Delete(contentFiles.Single(p => File.ReadAllText(p) == "2"));
        var dropped = Path.Combine(dataDir, "dropped.txt");
        File.WriteAllText(dropped, "new");
        // Although its write time is 90 days old, the dropped file survives a 31-day Inbox age and
        // a Shrink later on, so that write time does not make it expire.
        File.SetLastWriteTimeUtc(dropped, DateTime.UtcNow.AddDays(-90));
        // The scan ignores this dot file and anything in .temp, and the deleted content file
        // removes removed.txt, so only changed.txt and dropped.txt list.
        File.WriteAllText(Path.Combine(dataDir, ".hidden"), "skipped");
        File.WriteAllText(Path.Combine(tempDir, "tmp-capture.txt"), "skipped");

        Assert.True(ScatterDataNative.CheckIfExternallyModified(new List<string>()));
        var listed = ScatterDataNative.ListContentItems(DataLabel.FOLDER_INBOX.Path, "");
        Assert.Equal(new[] { "changed.txt", "dropped.txt" }, listed.Select(i => i.VisibleFileName).OrderBy(n => n));
        // The edited file is measured again: "longer" is six bytes.
        Assert.Equal("6 B", listed.Single(i => i.VisibleFileName == "changed.txt").SizeString);
        Configure(maxInboxAge: 31 * Day);
        ScatterDataNative.Shrink();
        Assert.Equal(new[] { "dropped.txt" }, Names(DataLabel.FOLDER_INBOX, "dropped"));
        Assert.True(File.Exists(dropped));

        var watched = Path.Combine(dataDir, "watched.txt");
        File.WriteAllText(watched, "seen");
        // A path passed in is taken in and then listed under Inbox by its file name.
        Assert.True(ScatterDataNative.CheckIfExternallyModified(new[] { watched }));
        Assert.Equal(new[] { "watched.txt" }, Names(DataLabel.FOLDER_INBOX, "watched"));
    }

    [Fact]
    public void ConfiguringTheSameFolderAgainFindsEverything()
    {
        var items = Add(("a.txt", "a"), ("b.txt", "b"));
        var label = DataLabel.Create("Folder/Kept");
        ScatterDataNative.CreateLabels(new[] { label });
        ScatterDataNative.AddLabel(Ids(items[1]), label);
        var before = ScatterDataNative.GetAllUserLabels();

        // Configuring the same folder again reloads the items, labels and total size stored there
        // instead of starting empty.
        Configure();

        Assert.Equal(new[] { "a.txt" }, Names(DataLabel.FOLDER_INBOX));
        Assert.Equal(new[] { "b.txt" }, Names(label));
        Assert.Equal(before, ScatterDataNative.GetAllUserLabels());
        Assert.Equal(2, ScatterDataNative.OverallSize);
    }
}
