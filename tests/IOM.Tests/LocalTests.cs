/*
 * Exercises the in-memory side of the IOM through one Innovator whose connection the tests never
 * call. The tests cover building and reading AML, the rules for properties and IDs, relationships
 * and property items, collections and clones, XSL transforms, time-zone conversion, and error and
 * result items. Each test makes its own items from the shared inn, so no item state passes from
 * one test to another.
 */
using System;
using System.IO;
using Aras.I18NUtils;
using Aras.IOM;
using Xunit;

/// <summary>The jobs that need no server: AML built, read and reshaped in memory.</summary>
public class LocalTests
{
	// A connection that is never called: these jobs stay in memory.
	private readonly Innovator inn = IomFactory.CreateInnovator(IomFactory.CreateHttpServerConnection("http://127.0.0.1:1/", "main", "admin", "admin"));

	[Fact]
	public void BuildsAml()
	{
		Item item = inn.newItem("Part", "get");
		item.setAttribute("select", "name");
		item.setProperty("name", "Bolt*");
		item.setPropertyCondition("name", "like");
		item.setPropertyAttribute("name", "xml:lang", "en");
		// newAND().newNOT() nests a NOT inside an AND under the query, and the state set on the
		// NOT is read back from the NOT item.
		Item not = item.newAND().newNOT();
		not.setProperty("state", "Obsolete");
		Assert.Equal("Bolt*", item.getProperty("name"));
		Assert.Equal("like", item.getPropertyCondition("name"));
		Assert.Equal("Obsolete", not.getProperty("state"));
		Assert.Equal("name", item.getAttribute("select"));
		Assert.Equal("get", item.getAction());
		Assert.Equal("Part", item.getType());

		Item loaded = inn.newItem();
		loaded.loadAML("<AML><Item type='Part' id='1'/><Item type='Part' id='2'/></AML>");
		Assert.True(loaded.isCollection());
		Assert.Equal(2, loaded.getItemCount());
		Assert.Equal("2", loaded.getItemByIndex(1).getID());
		// When an XPath matches a single Item, getItemsByXPath gives that Item, so getID works on
		// it directly. An XPath that hits the AML element instead of an Item is expected to throw
		// ArgumentException.
		Assert.Equal("1", loaded.getItemsByXPath("//Item[@id='1']").getID());
		Assert.False(loaded.isError());
		Assert.False(loaded.isEmpty());
		// The collection holds two items, so index 2 is one past the last.
		Assert.Throws<IndexOutOfRangeException>(() => loaded.getItemByIndex(2));
		Assert.Throws<ArgumentException>(() => loaded.getItemsByXPath("//AML"));
	}

	[Fact]
	public void PropertyRules()
	{
		Item item = inn.newItem("Part", "add");
		Assert.True(item.isNew());
		// A new add item gets a generated ID of 32 uppercase hex digits.
		Assert.Matches("^[0-9A-F]{32}$", item.getID());
		item.setProperty("cost", null);
		// Null and empty both count as unset, so the default "none" comes back for each; only a
		// non-empty value such as "5" is returned.
		Assert.Equal("none", item.getProperty("cost", "none"));
		item.setProperty("cost", "");
		Assert.Equal("none", item.getProperty("cost", "none"));
		item.setProperty("cost", "5");
		Assert.Equal("5", item.getProperty("cost", "none"));
		item.removeProperty("cost");
		Assert.Null(item.getProperty("cost"));

		Item query = inn.newItem("Part", "get");
		// An id element with a condition is a search pattern rather than an ID, so getID gives
		// empty; a plain id element is read as the ID.
		query.loadAML("<Item type='Part' action='get'><id condition='like'>A*</id></Item>");
		Assert.Equal("", query.getID());
		query.loadAML("<Item type='Part' action='get'><id>ABC</id></Item>");
		Assert.Equal("ABC", query.getID());
	}

	[Fact]
	public void BuildsRelationships()
	{
		Item part = inn.newItem("Part", "add");
		Item bom = part.createRelationship("Part BOM", "add");
		Item child = bom.createRelatedItem("Part", "add");
		child.setProperty("item_number", "C-1");
		Item owner = part.createPropertyItem("owned_by_id", "Identity", "get");
		owner.setProperty("name", "Team");

		// createRelatedItem puts the child inside the relationship, so the relationship's related
		// ID is the child's generated ID.
		Assert.Equal(child.getID(), bom.getRelatedItemID());
		Assert.Equal("C-1", bom.getRelatedItem().getProperty("item_number"));
		Assert.Equal(part.getID(), bom.getParentItem().getID());
		Assert.Equal("Team", part.getPropertyItem("owned_by_id").getProperty("name"));
		// Only the top item is a root; the BOM relationship sits inside part's Relationships.
		Assert.False(bom.isRoot());
		Assert.True(part.isRoot());

		Item other = inn.newItem("Part", "add");
		bom.setRelatedItem(other);
		Assert.Equal(other.getID(), bom.getRelatedItemID());
		Item identity = inn.newItem("Identity", "add");
		part.setPropertyItem("owned_by_id", identity);
		// setPropertyItem leaves the identity's ID as the property's text value.
		Assert.Equal(identity.getID(), part.getProperty("owned_by_id"));

		Item doc = inn.newItem("Part Document", "add");
		part.addRelationship(doc);
		// The Part BOM from createRelationship plus doc make two relationships, and removing doc
		// leaves one. Removing an item that was never added, or a property item that is not a
		// relationship, throws.
		Assert.Equal(2, part.getRelationships().getItemCount());
		part.removeRelationship(doc);
		Assert.Equal(1, part.getRelationships().getItemCount());
		Assert.Throws<ArgumentException>(() => part.removeRelationship(inn.newItem("Part BOM", "add")));
		Assert.Throws<ArgumentException>(() => part.removeRelationship(part.getPropertyItem("owned_by_id")));
	}

	[Fact]
	public void AppendsRemovesAndClones()
	{
		Item items = inn.newItem("Part", "add");
		items.setProperty("item_number", "A");
		Item b = inn.newItem("Part", "add");
		b.setProperty("item_number", "B");
		items.appendItem(b);
		items.appendItem(inn.newItem("Part", "add"));
		Assert.Equal(3, items.getItemCount());
		// Once items becomes a collection of three, the test expects even its first Part to no
		// longer be a root.
		Assert.False(items.getItemByIndex(0).isRoot());
		items.removeItem(items.getItemByIndex(1));
		Assert.Equal(2, items.getItemCount());
		Assert.Equal("A", items.getItemByIndex(0).getProperty("item_number"));
		// b was the item at index 1 and has just been removed, so removing it again throws.
		Assert.Throws<ArgumentException>(() => items.removeItem(b));

		Item part = inn.newItem("Part", "update");
		part.setID("ORIGINAL");
		part.createRelationship("Part BOM", "update").setID("REL");
		// A deep clone turns the update into an add with a new ID and does the same to each
		// relationship; a shallow clone carries no relationships.
		Item deep = part.clone(true);
		Assert.Equal("add", deep.getAction());
		Assert.NotEqual("ORIGINAL", deep.getID());
		Assert.NotEqual("REL", deep.getRelationships().getItemByIndex(0).getID());
		Assert.Equal("add", deep.getRelationships().getItemByIndex(0).getAction());
		Assert.Equal(0, part.clone(false).getRelationships().getItemCount());

		Item query = inn.newItem("Part", "get");
		Item or = query.newOR();
		query.newAND();
		// newOR and newAND each add one logical item, and removing an item that is not one of them
		// throws.
		Assert.Equal(2, query.getLogicalItems().getItemCount());
		query.removeLogical(or);
		Assert.Equal(1, query.getLogicalItems().getItemCount());
		Assert.Throws<ArgumentException>(() => query.removeLogical(part));
	}

	[Fact]
	public void TransformsWithXsl()
	{
		Item part = inn.newItem("Part", "add");
		part.setProperty("item_number", "X-1");
		string xsl = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:output method='text'/>" +
			"<xsl:template match='/'>Number: <xsl:value-of select='//item_number'/></xsl:template></xsl:stylesheet>";
		// The stylesheet is given first as text and then through the " URL " type, spaces
		// included, as a file URL; both routes must give the same text output.
		Assert.Equal("Number: X-1", part.applyStylesheet(xsl, "text"));
		string path = Path.GetTempFileName();
		File.WriteAllText(path, xsl);
		Assert.Equal("Number: X-1", part.applyStylesheet(new Uri(path).AbsoluteUri, " URL "));
		File.Delete(path);
	}

	[Fact]
	public void ConvertsBetweenTimeZones()
	{
		DateTime utc = DateTimeConverter.ParseFromLocal("Eastern Standard Time", "2026-01-15T10:00:00");
		// Eastern time is UTC-5 in January, so 10:00 local is 15:00 UTC. In July the same zone,
		// named by its IANA id, is UTC-4, which gives 14:00.
		Assert.Equal(new DateTime(2026, 1, 15, 15, 0, 0), utc);
		Assert.Equal(new DateTime(2026, 7, 15, 14, 0, 0), DateTimeConverter.ParseFromLocal("America/New_York", "2026-07-15T10:00:00"));
		// With no zone given, the date string is parsed unchanged.
		Assert.Equal(new DateTime(2026, 1, 15), DateTimeConverter.ParseFromLocal(null, "2026-01-15"));
		// W. Europe time is UTC+1 in January, so 15:00 UTC shows as 16:00; an empty zone name
		// leaves the time as it is.
		Assert.Equal("2026-01-15T16:00:00", DateTimeConverter.ToLocalString("W. Europe Standard Time", utc));
		Assert.Equal("2026-01-15T15:00:00", DateTimeConverter.ToLocalString("", utc));
		Assert.True(DateTimeConverter.HasTimeZone("Tokyo Standard Time"));
		// HasTimeZone counts null as a known zone and gives false for an unknown name, while
		// ToLocalString with that same unknown name throws.
		Assert.True(DateTimeConverter.HasTimeZone(null));
		Assert.False(DateTimeConverter.HasTimeZone("Nowhere Standard Time"));
		// The offset is in minutes of the first zone against the second, with null or UTC meaning
		// UTC: -5 h gives -300 and Tokyo's +9 h gives 540.
		Assert.Equal(-300, DateTimeConverter.OffsetBetweenTimeZones("Eastern Standard Time", null, new DateTime(2026, 1, 15)));
		Assert.Equal(540, DateTimeConverter.OffsetBetweenTimeZones("Tokyo Standard Time", "UTC", new DateTime(2026, 1, 15)));
		Assert.Throws<ArgumentOutOfRangeException>(() => DateTimeConverter.ToLocalString("Nowhere Standard Time", utc));
	}

	[Fact]
	public void BuildsErrorsAndResults()
	{
		Item error = inn.newError("It broke");
		// newError sets error code 1. Once the code is set to 0, the error counts as empty, the
		// same form a get that finds nothing returns.
		Assert.True(error.isError());
		Assert.Equal("It broke", error.getErrorString());
		Assert.Equal("1", error.getErrorCode());
		Assert.False(error.isEmpty());
		error.setErrorCode("0");
		error.setErrorDetail("details");
		error.setErrorSource("test");
		error.setErrorString("Nothing");
		Assert.True(error.isEmpty());
		Assert.Equal("details", error.getErrorDetail());
		Assert.Equal("test", error.getErrorSource());
		Assert.Equal("Nothing", error.getErrorString());

		// newResult keeps its text as given, even when that text is not XML, and is not an error.
		Item result = inn.newResult("<ok>");
		Assert.False(result.isError());
		Assert.Equal("<ok>", result.getResult());
		Assert.Equal("", result.getErrorString());
	}
}
