/*
 * Checks the host's tag calls (CreateTag, AddProperty, Update, Remove) against what a session then
 * browses and reads. The host calls return 0 on success and -2147467259 when refused, for example
 * on a duplicate or an unknown tag. The dotted prefixes of a tag name become shared folders under
 * the machine-name folder.
 */
using System;
using System.Linq;
using Opc.Ua;
using Xunit;
using static TestServer;

public class TagTests
{
    [Fact]
    public void CreateTag_SharesItsFolders_AndRefusesADuplicate()
    {
        using (TestServer test = new TestServer())
        {
            // The second tag reuses the Line1 and Line1.Motor folders the first one created, and
            // creating Line1.Motor.Speed again is refused.
            Assert.Equal(0, test.CreateTag("Line1.Motor.Speed", Variant(42)));
            // Quality 0x40 reads back as Uncertain, while the default 0xC0 reads back as Good.
            Assert.Equal(0, test.CreateTag("Line1.Motor.Running", Variant(true), 0x40, writable: false));
            Assert.Equal(-2147467259, test.CreateTag("Line1.Motor.Speed", Variant(1)));

            // The browse walks the machine folder, then Line1, then Line1.Motor. Each folder has
            // exactly one child, and the tags' browse names are their full dotted names in
            // creation order.
            NodeId machine = test.Browse(ObjectIds.ObjectsFolder).Single(r => r.BrowseName.Name == Environment.MachineName).NodeId;
            NodeId line = Assert.Single(test.Browse(machine)).NodeId;
            NodeId motor = Assert.Single(test.Browse(line)).NodeId;
            Assert.Equal(new[] { "Line1.Motor.Speed", "Line1.Motor.Running" }, test.Browse(motor).Select(r => r.BrowseName.Name));

            Assert.Equal(42, test.Read("Line1.Motor.Speed").Value);
            Assert.Equal(StatusCodes.Good, (uint)test.Read("Line1.Motor.Speed").StatusCode);
            Assert.Equal(true, test.Read("Line1.Motor.Running").Value);
            Assert.Equal(StatusCodes.Uncertain, (uint)test.Read("Line1.Motor.Running").StatusCode);
        }
    }

    /// <summary>
    /// Each row puts raw bits into the variant's 64-bit member and sets only its type. For example,
    /// 0xFFFF reads as -1 with data type 4 under type 2 but as 65535 with data type 5 under type
    /// 18. Likewise, 0xFFFFFFFE reads as -2 or 4294967294 under types 22 and 23, which share data
    /// types 6 and 7 with types 3 and 19.
    /// </summary>
    [Theory]
    [InlineData(2, 0xFFFFL, "-1", 4)]
    [InlineData(3, 0xFFFFFFFFL, "-1", 6)]
    [InlineData(4, 0x3FC00000L, "1.5", 10)]
    [InlineData(5, 0x4004000000000000L, "2.5", 11)]
    [InlineData(7, 0x4000000000000000L, "01/01/1900 00:00:00", 13)]
    [InlineData(11, 1L, "True", 1)]
    [InlineData(16, 0xFFL, "-1", 2)]
    [InlineData(17, 0xFFL, "255", 3)]
    [InlineData(18, 0xFFFFL, "65535", 5)]
    [InlineData(19, 0xFFFFFFFFL, "4294967295", 7)]
    [InlineData(20, -1L, "-1", 8)]
    [InlineData(21, -1L, "18446744073709551615", 9)]
    [InlineData(22, 0xFFFFFFFEL, "-2", 6)]
    [InlineData(23, 0xFFFFFFFEL, "4294967294", 7)]
    public void CreateTag_ReadsTheVariantByItsType(ushort vt, long bits, string value, uint dataType)
    {
        using (TestServer test = new TestServer())
        {
            tagVARIANT variant = new tagVARIANT { vt = vt, llVal = bits };
            test.CreateTag("Tag", variant);
            // Invariant formatting keeps the expected strings, such as 1.5 and the 1900 date,
            // independent of the machine's culture.
            Assert.Equal(value, FormattableString.Invariant($"{test.Read("Tag").Value}"));
            Assert.Equal(new NodeId(dataType), test.Variable("Tag").DataType);
        }
    }

    [Fact]
    public void Property_IsBrowsedAndReadUnderItsTag()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Speed", Variant(42));
            // A second property with the same name on the same tag is refused, as is a property on
            // a tag that does not exist.
            Assert.Equal(0, test.AddProperty("Line1.Speed", "EU Units", Variant("rpm")));
            Assert.Equal(-2147467259, test.AddProperty("Line1.Speed", "EU Units", Variant("rpm")));
            Assert.Equal(-2147467259, test.AddProperty("Line1.Missing", "EU Units", Variant("rpm")));

            // The property is the tag's only child and is linked to it by HasProperty.
            ReferenceDescription units = Assert.Single(test.Browse(test.Id("Line1.Speed")));
            Assert.Equal("EU Units", units.BrowseName.Name);
            Assert.Equal(ReferenceTypeIds.HasProperty, units.ReferenceTypeId);
            Assert.Equal("rpm", test.Server.Read(test.Session, units.NodeId).Value);
        }
    }

    [Fact]
    public void Update_IsReadBackWithItsQuality_AndAnUnknownIdIsRefused()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Speed", Variant(42));
            // Quality 0x00 still stores the new value 7, but it reads back with status Bad.
            Assert.Equal(0, test.Update("Line1.Speed", Variant(7), 0x00));
            Assert.Equal(7, test.Read("Line1.Speed").Value);
            Assert.Equal(StatusCodes.Bad, (uint)test.Read("Line1.Speed").StatusCode);
            Assert.Equal(-2147467259, test.Update("Line1.Missing", Variant(7)));
        }
    }

    [Fact]
    public void Remove_MakesTheTagUnknown_AndItCanBeCreatedAgain()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Speed", Variant(42));
            test.AddProperty("Line1.Speed", "EU Units", Variant("rpm"));
            // Removing a tag takes its property with it and leaves nothing under Line1, and
            // removing the tag again is refused.
            Assert.Equal(0, test.Remove("Line1.Speed"));
            Assert.Equal(StatusCodes.BadNodeIdUnknown, (uint)test.Read("Line1.Speed").StatusCode);
            Assert.Empty(test.Browse(test.Id("Line1")));
            Assert.Equal(-2147467259, test.Remove("Line1.Speed"));

            // Because the property went with the tag, both can be created again under the same
            // ids.
            Assert.Equal(0, test.CreateTag("Line1.Speed", Variant(43)));
            Assert.Equal(0, test.AddProperty("Line1.Speed", "EU Units", Variant("rpm")));
            Assert.Equal(43, test.Read("Line1.Speed").Value);
        }
    }

    [Fact]
    public void Write_IsStoredAndReported_AndAReadOnlyTagRefusesIt()
    {
        using (TestServer test = new TestServer())
        {
            test.CreateTag("Line1.Speed", Variant(42));
            // The host changes this read-only tag to false, so a refused client write of true can
            // be told apart from the initial value.
            test.CreateTag("Line1.Running", Variant(true), writable: false);
            test.Update("Line1.Running", Variant(false));
            test.Monitor("Line1.Speed", 1);
            test.Published();

            // A client write reaches the stored value and is reported to the monitored item just
            // like a host update.
            Assert.Equal(StatusCodes.Good, (uint)test.Server.Write(test.Session, test.Id("Line1.Speed"), 50));
            Assert.Equal(50, test.Read("Line1.Speed").Value);
            Assert.Equal(new[] { "1:50" }, test.Published());

            // Writing the read-only tag fails with BadNotWritable and leaves the host's false in
            // place.
            Assert.Equal(StatusCodes.BadNotWritable, (uint)test.Server.Write(test.Session, test.Id("Line1.Running"), true));
            Assert.Equal(false, test.Read("Line1.Running").Value);
        }
    }
}
