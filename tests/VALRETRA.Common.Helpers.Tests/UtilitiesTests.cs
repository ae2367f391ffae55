/*
 * Tests helper utilities: per-key mutual exclusion in ObjectLock and locking with several keys,
 * FileUtils lookup by file name, and XmlHelper reading windows-1251 text. They also cover uid
 * regeneration in a packet, main-mail and MEDO file readers, and Extenders date parsing. Two tests
 * run XmlHelper's static constructor first because it registers code page 1251, which
 * Encoding.GetEncoding needs.
 */
using System.Text;
using System.Xml.Linq;
using LanDocs.StandIn;
using Xunit;

namespace VALRETRA.Common.Helpers.Tests;

public class UtilitiesTests
{
    private static readonly XNamespace Pso = XmlHelper.PsoNs;

    [Fact]
    public async Task ObjectLock_SerializesTheSameKeyAndSortsArrayKeys()
    {
        var uid = Guid.NewGuid();
        // inside counts bodies running at once; maxInside records the peak.
        int inside = 0, maxInside = 0;
        Parallel.For(0, 8, _ => ObjectLock.RunWithLock(uid, () =>
        {
            var now = Interlocked.Increment(ref inside);
            // The read-compare-write of maxInside is not atomic, so it is guarded separately.
            lock (this)
                maxInside = Math.Max(maxInside, now);
            Thread.Sleep(5);
            Interlocked.Decrement(ref inside);
        }));
        // A peak of 1 means none of the eight iterations on the same uid overlapped.
        Assert.Equal(1, maxInside);

        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // first holds both keys and stays inside until release is set.
        var first = Task.Run(() => ObjectLock.RunWithLock(new[] { a, b }, () => { held.Set(); release.Wait(); }));
        held.Wait();
        var entered = false;
        // Same keys in reverse order, so this must wait while first is inside.
        var second = Task.Run(() => ObjectLock.RunWithLock(new[] { b, a }, () => entered = true));
        // If the returned task is the delay, second has not finished within 100 ms.
        Assert.NotSame(second, await Task.WhenAny(second, Task.Delay(100)));
        Assert.False(entered);
        release.Set();
        // Once first exits, second can take the keys and run.
        await Task.WhenAll(first, second);
        Assert.True(entered);
    }

    [Fact]
    public void FileUtils_FindsByBareNameIgnoringCase_AndReturnsNullWhenAbsent()
    {
        // Code page 1251 is registered by XmlHelper's static constructor.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(XmlHelper).TypeHandle);
        // Used only as a content store here, so no server is passed.
        var packet = new DescriptionHelper(null);
        var xml = Encoding.GetEncoding(1251).GetBytes("<?xml version=\"1.0\" encoding=\"windows-1251\"?><r>Приказ</r>");
        var content = packet.AddContent(new MemoryStream(xml));
        // The name has a folder and upper case, so the lookups below show that both are ignored.
        packet.SetContentName(content, "sub/Main.XML");

        Assert.Equal("Приказ", FileUtils.FindFile(packet.Files, "main.xml").Root.Value);
        Assert.Equal("Приказ", FileUtils.FindUtf8File(packet.Files, "MAIN.xml").Root.Value);
        Assert.Null(FileUtils.FindFile(packet.Files, "other.xml"));
        Assert.Null(FileUtils.FindUtf8File(packet.Files, "other.xml"));
    }

    [Fact]
    public void GetUtf8FileText_ReadsWindows1251()
    {
        // Creating an instance runs XmlHelper's static constructor before
        // GetEncoding("windows-1251") below; the instance is discarded.
        _ = new XmlHelper(new LanDocs.Common.Exchange.Script.Executor.Export.ExportPacketExecutor(new LanDocsServer(Metadata.Load()), new TextLog(TextWriter.Null), new ExchangeData()));
        var bytes = Encoding.GetEncoding("windows-1251").GetBytes("Уведомление о регистрации");
        Assert.Equal("Уведомление о регистрации", XmlHelper.GetUtf8FileText(new MemoryStream(bytes)));
    }

    [Fact]
    public void GenerateNewUidsForPacket_ReplacesDocumentUidsAndFileGlobalIds()
    {
        var doc = new Stand().Packet.Document;
        var result = XmlHelper.GenerateNewUidsForPacket(doc, Metadata.Load());
        var text = result.ToString();

        Assert.DoesNotContain(Stand.DocUid, text);
        Assert.DoesNotContain(Stand.FileUid, text);
        // The third uid must also disappear, while the fourth must survive, so only some uids are
        // regenerated.
        Assert.DoesNotContain("0e000000-0000-0000-0000-000000000001", text);
        Assert.Contains("09000000-0000-0000-0000-000000000001", text);
        // Follows INSTRUCTION's ATTACHEDDOCUMENT to the object it names; reaching DOCUMENT_100
        // shows the reference was rewritten to the document's new uid.
        var newDocUid = XmlHelper.GetObj(result, XmlHelper.GetNodeAttribute(
            result.Descendants(Pso + "OBJECT").Single(o => (string)o.Attribute("name") == "INSTRUCTION"), "ATTACHEDDOCUMENT"));
        Assert.Equal("DOCUMENT_100", (string)newDocUid.Attribute("name"));
    }

    [Fact]
    public void DescriptionReaders_FindMainMailNodesAndMedoFiles()
    {
        // Two INSTRUCTION objects, of which only m1 has IsMainMail set to true.
        var doc = XDocument.Parse($@"<PACKET xmlns='{Pso}'><OBJECTS>
  <OBJECT name='INSTRUCTION' uid='m2'><FIELD name='IsMainMail' value='false'/></OBJECT>
  <OBJECT name='INSTRUCTION' uid='m1'><FIELD name='IsMainMail' value='true'/><REFERENCE name='ERCID' value='d1'/><CHILD name='FILES' value='f1'/></OBJECT>
  <OBJECT name='DOCUMENT_3227' uid='d1'><FIELD name='Accepted_DocN' value='7'/></OBJECT></OBJECTS></PACKET>");

        // "uid" reads an element attribute, ERCID a REFERENCE value and FILES a CHILD value; an
        // unknown name gives null.
        Assert.Equal("m1", XmlHelper.GetMainMailAttribute(doc, "uid"));
        Assert.Equal("d1", XmlHelper.GetMainMailAttribute(doc, "ERCID"));
        Assert.Equal("f1", XmlHelper.GetMainMailAttribute(doc, "FILES"));
        Assert.Null(XmlHelper.GetMainMailAttribute(doc, "Absent"));
        Assert.Equal("DOCUMENT_3227", XmlHelper.GetNotificationDocType(doc));
        // A packet with no main mail throws instead of returning null.
        Assert.Throws<ArgumentException>(() => XmlHelper.GetMainMailAttribute(XDocument.Parse($"<PACKET xmlns='{Pso}'/>"), "uid"));

        var medo = XDocument.Parse($@"<xdms:communication xmlns:xdms='{XmlHelper.MedoNs}'><xdms:files>
  <xdms:file xdms:localName='1.pdf'/><xdms:file xdms:localName='2.tif'/></xdms:files></xdms:communication>");
        // File names are returned in document order.
        Assert.Equal(new[] { "1.pdf", "2.tif" }, XmlHelper.GetFilesFromMedo22(medo));
    }

    [Fact]
    public void HeuristicDateTimeParse_TriesKnownFormatsThenFails()
    {
        // Both a day.month.year date and a date with a T-separated time are accepted.
        Assert.Equal(new DateTime(2024, 5, 14), Extenders.HeuristicDateTimeParse("14.05.2024"));
        Assert.Equal(new DateTime(2024, 5, 14, 9, 5, 1), Extenders.HeuristicDateTimeParse("2024-05-14T09:05:01"));
        // Unparseable text throws rather than returning a default date.
        Assert.Throws<FormatException>(() => Extenders.HeuristicDateTimeParse("не дата"));
    }
}
