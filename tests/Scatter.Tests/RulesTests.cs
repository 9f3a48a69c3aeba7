/*
 * Unit tests of rules that need no window. They cover credential acceptance, how DataItem
 * classifies text by its content and extension, DataLabel path parsing and ordering, size and age
 * text from StringUtil, change notices from ObservableRangeCollection, and Connection's
 * description. The DataItem cases write real files into the working folder and read them back
 * through the item's properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Drarovia.Scatter;
using Xunit;

/// <summary>
/// The rules that the jobs rest on and that run without WPF.
/// </summary>
public class RulesTests
{
    [Theory]
    [InlineData("a@b.c", true)]
    [InlineData("me@example.com", true)]
    [InlineData("a@bcd", false)]
    [InlineData("ab.cd", false)]
    [InlineData("@b.c", false)]
    [InlineData(null, false)]
    public void SignUpAndSignInAcceptAnEmailOfFiveCharactersWithAnAtAndADot(string email, bool acceptable)
    {
        Assert.Equal(acceptable, CredentialsPolicy.IsAcceptableEmail(email));
    }

    /// <summary>
    /// Five characters is the boundary: "1234" fails and "12345" passes, and both empty and null
    /// fail.
    /// </summary>
    [Theory]
    [InlineData("12345", true)]
    [InlineData("1234", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void SignUpAndSignInAcceptAPasswordOfFiveCharacters(string password, bool acceptable)
    {
        Assert.Equal(acceptable, CredentialsPolicy.IsAcceptablePassword(password));
    }

    /// <summary>
    /// DataItem turns '/' into '\' (a Windows path), so the file is a bare name in the working
    /// folder.
    /// </summary>
    private static DataItem TextItem(string content, string extension = "txt")
    {
        // The GUID keeps the files of separate cases apart. The size is the content length, and
        // the final false is the flag that the pending-download test sets to true.
        var name = "item-" + Guid.NewGuid() + "." + extension;
        File.WriteAllText(name, content);
        return new DataItem("id", name, name, extension, content.Length, 0, false);
    }

    [Fact]
    public void AOneLineTextOfAnHttpAddressIsAUrlThatOpensAsItself()
    {
        // Surrounding spaces and the trailing newline are trimmed, so Target is the bare address;
        // a second line or a scheme other than http(s) stops the text from being a URL.
        var item = TextItem(" https://example.com/page \n");
        Assert.True(item.IsUrl);
        Assert.False(item.IsEmail);
        Assert.False(item.IsPlainText);
        Assert.Equal("https://example.com/page", item.Target);
        Assert.False(TextItem("https://example.com\nsecond line").IsUrl);
        Assert.False(TextItem("ftp://example.com").IsUrl);
    }

    [Fact]
    public void AOneLineTextOfOneAddressIsAnEmailThatOpensAsMailto()
    {
        var item = TextItem("me@example.com");
        Assert.True(item.IsEmail);
        Assert.Equal("me@example.com", item.Target);
        Assert.Equal("mailto:me@example.com", item.EmailUrl);
        // Two ats, a domain without a dot and a leading dot are all rejected, and so is valid text
        // under a non-txt extension, because the extension is checked as well as the content.
        Assert.False(TextItem("a@b@example.com").IsEmail);
        Assert.False(TextItem("me@example").IsEmail);
        Assert.False(TextItem(".me@example.com").IsEmail);
        Assert.False(TextItem("me@example.com", "doc").IsEmail);
    }

    [Fact]
    public void OtherTextIsPlainTextPreviewedInFourLinesAndOpenedAsItsFile()
    {
        var item = TextItem("one\ntwo\nthree\nfour\nfive");
        Assert.True(item.IsPlainText);
        Assert.False(item.IsFile);
        Assert.Equal(item.ContentFilePath, item.Target);
        // The preview keeps four lines, turns the rest into "..." and joins them with
        // Environment.NewLine, while Text keeps the original \n separators.
        Assert.Equal(string.Join(Environment.NewLine, "one", "two", "three", "four", "..."), item.PreviewText);
        Assert.Equal("one\ntwo\nthree\nfour\nfive", item.Text);
    }

    [Fact]
    public void AnItemPendingDownloadIsNeitherUrlNorEmailAndPreviewsAsDots()
    {
        var name = "item-" + Guid.NewGuid() + ".txt";
        File.WriteAllText(name, "https://example.com");
        // With the pending flag true the content isn't read: Text is null and the preview is just
        // "...", even though the file holds a URL.
        var item = new DataItem("id", name, name, "txt", 0, 0, true);
        Assert.False(item.IsUrl);
        Assert.Equal("...", item.PreviewText);
        Assert.Null(item.Text);
    }

    /// <summary>
    /// Extensions match regardless of case, so "JPG" is an image; txt is neither image nor file,
    /// because text items are classified by their content.
    /// </summary>
    [Theory]
    [InlineData("png", true, false)]
    [InlineData("JPG", true, false)]
    [InlineData("pdf", false, true)]
    [InlineData("docx", false, true)]
    [InlineData("txt", false, false)]
    public void TheExtensionTellsImagesAndFilesApart(string extension, bool isImage, bool isFile)
    {
        var item = new DataItem("id", "x." + extension, "x." + extension, extension, 0, 0, false);
        Assert.Equal(isImage, item.IsImage);
        Assert.Equal(isFile, item.IsFile);
    }

    [Fact]
    public void ALabelPathGivesItsGroupParentNameAndDescription()
    {
        // A path splits into group, parents and name, and Description drops the group.
        // Folder/Inbox/Unread has the built-in Inbox as its parent, while a label directly under
        // its group has none. Labels compare equal by path, and case counts.
        var unread = DataLabel.Create("Folder/Inbox/Unread");
        Assert.Equal("Folder", unread.Group);
        Assert.Equal("Unread", unread.Name);
        Assert.Equal(DataLabel.FOLDER_INBOX, unread.Parent);
        Assert.Null(DataLabel.FOLDER_INBOX.Parent);
        Assert.Equal("Inbox/Unread", unread.Description);
        Assert.Equal("Inbox", DataLabel.FOLDER_INBOX.Description);
        Assert.Equal("Type/Text/Url", DataLabel.TYPE_URL.Description);
        Assert.Equal(DataLabel.TYPE_URL, DataLabel.Create("Type", "Text").CreateChild("Url"));
        Assert.NotEqual(DataLabel.FOLDER_INBOX, DataLabel.Create("Folder/inbox"));
    }

    [Fact]
    public void RenamingALabelKeepsItsParentOrGroup()
    {
        Assert.Equal(DataLabel.Create("Folder/Inbox/Read"), DataLabel.Create("Folder/Inbox/Unread").RenameTo("Read"));
        Assert.Equal(DataLabel.Create("Folder/New"), DataLabel.Create("Folder/Old").RenameTo("New"));
    }

    [Fact]
    public void UserLabelsSortByNameIgnoringCaseAfterTheBuiltInLabelsInTheirOrder()
    {
        var b = DataLabel.Create("Folder/b");
        var a = DataLabel.Create("Folder/A");
        // User labels compare by name regardless of case, so "b" comes after "A". The built-in
        // labels sort before every user label, with Inbox ahead of Trash.
        Assert.True(b.CompareTo(a) > 0);
        Assert.True(a.CompareTo(DataLabel.Create("Work/a/b")) < 0);
        var labels = new List<DataLabel> { b, DataLabel.FOLDER_TRASH, a, DataLabel.FOLDER_INBOX };
        labels.Sort();
        Assert.Equal(new[] { DataLabel.FOLDER_INBOX, DataLabel.FOLDER_TRASH, a, b }, labels);
        Assert.True(DataLabel.FOLDER_TRASH.IsBuiltIn);
        Assert.False(a.IsBuiltIn);
    }

    [Theory]
    [InlineData(499, "499 B")]
    [InlineData(500, "0.5 KB")]
    [InlineData(1234567, "1.2 MB")]
    [InlineData(600000000, "0.6 GB")]
    [InlineData(10000000000, "10 GB")]
    public void SizesShowInDecimalUnitsTruncated(long size, string text)
    {
        Assert.Equal(text, StringUtil.GetFileSizeString(size).Replace(',', '.'));
    }

    [Theory]
    [InlineData(60 * 60, "1 hour")]
    [InlineData(60 * 60 * 24 * 10, "1 week")]
    [InlineData(60 * 60 * 24 * 31 * 3, "3 months")]
    [InlineData(60 * 60 * 24 * 365, "1 year")]
    [InlineData(2000000000, "ever")]
    [InlineData(3599, "")]
    public void AgesShowAsTheLargestWholeStep(long age, string text)
    {
        Assert.Equal(text, StringUtil.GetAgeString(age));
    }

    [Fact]
    public void TheShownListsTellTheirBindingsOfEachChange()
    {
        var list = new ObservableRangeCollection<string>();
        var changes = new List<string>();
        ((INotifyPropertyChanged)list).PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
        list.Add("a");
        list.SetContent(new[] { "b", "c" });
        // Each change raises Count and then Item[], and SetContent raises a single pair for the
        // whole replacement rather than one pair per element.
        Assert.Equal(new[] { "Count", "Item[]", "Count", "Item[]" }, changes);
    }

    [Fact]
    public void AConnectionIsMobileBeforeInternetBeforeLocal()
    {
        // Mobile wins over the other two flags, and Internet wins over local network.
        Assert.Equal("Mobile internet", new Connection("1", "Phone", "Android", true, true, false).ConnectionDescription);
        Assert.Equal("Internet", new Connection("2", "Laptop", "Windows", false, true, true).ConnectionDescription);
        Assert.Equal("Local network", new Connection("3", "Desktop", "Windows", false, false, true).ConnectionDescription);
    }
}
