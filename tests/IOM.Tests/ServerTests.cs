using System;
using System.Globalization;
using System.Threading;
using Aras.I18NUtils;
using Aras.IOM;
using Xunit;

[Collection("server")]
public class ServerTests
{
	private readonly ServerFixture server;

	public ServerTests(ServerFixture server)
	{
		this.server = server;
	}

	/// <summary>
	/// Gives each Part the name number + " name", which GetsOneItem uses as its keyed name. It
	/// asserts that the add succeeded and returns the server's answer, which carries the stored ID.
	/// </summary>
	private Item AddPart(Innovator inn, string number, string cost = "1")
	{
		Item part = inn.newItem("Part", "add");
		part.setProperty("item_number", number);
		part.setProperty("name", number + " name");
		part.setProperty("cost", cost);
		Item added = part.apply();
		Assert.False(added.isError(), added.ToString());
		return added;
	}

	[Fact]
	public void LogsInAndOut()
	{
		HttpServerConnection connection = IomFactory.CreateHttpServerConnection(server.Url, "main", "admin", "admin");
		Item user = connection.Login();
		Assert.False(user.isError());
		Innovator inn = IomFactory.CreateInnovator(connection);
		Assert.Equal(user.getID(), connection.GetUserId());
		Assert.Equal(user.getID(), inn.getUserID());
		Assert.Equal("main", connection.GetDatabaseName());
		// The login answer is the User item, and it must name a default vault.
		Assert.NotEqual("", user.getProperty("default_vault", ""));
		connection.Logout();
	}

	[Fact]
	public void WrongPasswordOrDatabaseIsAnErrorItem()
	{
		Assert.True(IomFactory.CreateHttpServerConnection(server.Url, "main", "admin", "wrong").Login().isError());
		Assert.True(IomFactory.CreateHttpServerConnection(server.Url, "other", "admin", "admin").Login().isError());
		// Calling GetUserId on a connection that never logged in throws a plain Exception.
		Assert.Throws<Exception>(() => IomFactory.CreateHttpServerConnection(server.Url, "main", "admin", "admin").GetUserId());
	}

	[Fact]
	public void LogsInWithWindowsAuthentication()
	{
		WinAuthHttpServerConnection connection = IomFactory.CreateWinAuthHttpServerConnection(server.Url, "main");
		Item user = connection.Login();
		Assert.False(user.isError(), user.ToString());
		// The fixture starts the server with winauth_login=admin, so Windows authentication must
		// give admin's user ID.
		Assert.Equal(server.Login().getUserID(), connection.GetUserId());
	}

	[Fact]
	public void AppliesAddGetUpdateMergeAndDelete()
	{
		Innovator inn = server.Login();
		Item added = AddPart(inn, "AGU-1", "10");
		AddPart(inn, "AGU-2", "20");
		AddPart(inn, "AGU-3", "30");

		// The search is item_number like AGU-% together with an OR of item_number AGU-1 or cost gt
		// 25. Of the costs 10, 20 and 30, AGU-1 and AGU-3 match and AGU-2 does not; sorting by
		// cost desc puts AGU-3 first.
		Item query = inn.newItem("Part", "get");
		query.setProperty("item_number", "AGU-%");
		query.setPropertyCondition("item_number", "like");
		Item or = query.newOR();
		or.setProperty("item_number", "AGU-1");
		or.setProperty("cost", "25");
		or.setPropertyCondition("cost", "gt");
		query.setAttribute("order_by", "cost desc");
		Item found = query.apply();
		Assert.True(found.isCollection());
		Assert.Equal(2, found.getItemCount());
		Assert.Equal("AGU-3", found.getItemByIndex(0).getProperty("item_number"));
		Assert.Equal(2, found.getItemsByXPath("//Item[@type='Part']").getItemCount());

		Item update = inn.newItem("Part", "update");
		update.setID(added.getID());
		update.setProperty("cost", "11");
		Assert.Equal("11", update.apply().getProperty("cost"));

		Item merge = inn.newItem("Part", "merge");
		// A merge with an ID that is not yet stored adds the item.
		merge.setID(inn.getNewID());
		merge.setProperty("item_number", "AGU-4");
		Assert.Equal("AGU-4", merge.apply().getProperty("item_number"));

		// One request with two Items. The get must see AGU-1 to AGU-4 before the delete runs, and
		// select=item_number leaves cost out of what it returns.
		Item all = inn.applyAML("<AML><Item type='Part' action='get' select='item_number'><item_number condition='like'>AGU-*</item_number></Item>" +
			"<Item type='Part' action='delete' id='" + added.getID() + "'/></AML>");
		Assert.Equal(4, all.getItemCount());
		Assert.Null(all.getItemByIndex(0).getProperty("cost"));
		Assert.Null(inn.getItemById("Part", added.getID()));
	}

	[Fact]
	public void NothingFoundIsCodeZero()
	{
		Innovator inn = server.Login();
		Item query = inn.newItem("Part", "get");
		query.setProperty("item_number", "none such");
		Item result = query.apply();
		// A get that finds nothing comes back as an error item that counts as empty and has no
		// items, whereas an unknown action gives an error that is not empty and names the action.
		Assert.True(result.isError());
		Assert.True(result.isEmpty());
		Assert.Equal(0, result.getItemCount());
		Assert.Null(inn.getItemByKeyedName("Part", "none such"));
		Item other = inn.newItem("Part", "frobnicate");
		other.setID(inn.getNewID());
		Item fault = other.apply();
		Assert.True(fault.isError());
		Assert.False(fault.isEmpty());
		Assert.Contains("frobnicate", fault.getErrorString());
	}

	[Fact]
	public void GetsOneItem()
	{
		Innovator inn = server.Login();
		Item added = AddPart(inn, "ONE-1");
		Assert.Equal("ONE-1", inn.getItemById("Part", added.getID()).getProperty("item_number"));
		Assert.Equal(added.getID(), inn.getItemByKeyedName("Part", "ONE-1 name").getID());
		// An ID containing a quote must not break the lookup; it only finds nothing.
		Assert.Null(inn.getItemById("Part", "O'Brien"));
	}

	[Fact]
	public void FetchesRelationships()
	{
		Innovator inn = server.Login();
		Item part = inn.newItem("Part", "add");
		part.setProperty("item_number", "REL-1");
		Item bom = part.createRelationship("Part BOM", "add");
		bom.setProperty("quantity", "2");
		bom.createRelatedItem("Part", "add").setProperty("item_number", "REL-2");
		Item stored = part.apply();

		// fetchRelationships reloads the part with its Part BOM rows; each row carries its related
		// Part and has the parent's ID as source_id.
		Item fetched = inn.getItemById("Part", stored.getID()).fetchRelationships("Part BOM");
		Item rels = fetched.getRelationships("Part BOM");
		Assert.Equal(1, rels.getItemCount());
		Assert.Equal("REL-2", rels.getItemByIndex(0).getRelatedItem().getProperty("item_number"));
		Assert.Equal(stored.getID(), rels.getItemByIndex(0).getProperty("source_id"));

		Item old = inn.getItemById("Part", stored.getID()).getRelationships("Part BOM", "quantity", "quantity");
		Assert.Equal("2", old.getItemByIndex(0).getProperty("quantity"));

		Item document = inn.newItem("Document", "add");
		// The property item is a get by item_number, so adding the document must resolve
		// owned_by_id to the REL-1 Part's ID.
		document.createPropertyItem("owned_by_id", "Part", "get").setProperty("item_number", "REL-1");
		Item owner = inn.getItemById("Document", document.apply().getID()).getPropertyItem("owned_by_id");
		Assert.Equal(stored.getID(), owner.getID());
		Assert.Equal("Part", owner.getType());
	}

	[Fact]
	public void LocksAndUnlocks()
	{
		Innovator inn = server.Login();
		Item part = AddPart(inn, "LOCK-1");
		// The lock status reads 0 for unlocked, 1 when locked by this user and 2 when locked by
		// another user.
		Assert.Equal(0, part.fetchLockStatus());
		Assert.False(part.lockItem().isError());
		Assert.Equal(1, part.getLockStatus());
		Assert.Equal(1, inn.getItemById("Part", part.getID()).isLocked());

		Innovator other = OtherUser(inn, "locker");
		Item seen = other.getItemById("Part", part.getID());
		Assert.Equal(2, seen.fetchLockStatus());
		Assert.True(seen.lockItem().isError());

		Assert.False(part.unlockItem().isError());
		Assert.Equal(0, part.getLockStatus());
		// seen was fetched while the item was locked; fetchLockStatus asks the server again and so
		// sees 0 after the unlock.
		Assert.Equal(0, seen.fetchLockStatus());
	}

	private Innovator OtherUser(Innovator admin, string login)
	{
		Item user = admin.newItem("User", "add");
		user.setProperty("login_name", login);
		// The User's password is stored as the MD5 hash of "secret", and the login below is given
		// the plain word.
		user.setProperty("password", Innovator.ScalcMD5("secret"));
		Assert.False(user.apply().isError());
		return server.Login(login, "secret");
	}

	[Fact]
	public void LogoutWithUnlockReleasesTheUsersLocks()
	{
		Innovator admin = server.Login();
		OtherUser(admin, "leaver");
		HttpServerConnection connection = server.Connect("leaver", "secret");
		Item part = AddPart(IomFactory.CreateInnovator(connection), "LOGOUT-1");
		part.lockItem();
		Assert.Equal(1, part.fetchLockStatus());
		// A second session of the same user logs out without unlocking, and the lock must stay.
		// Only Logout(true) releases it.
		server.Connect("leaver", "secret").Logout();
		Assert.NotEqual("", admin.getItemById("Part", part.getID()).getProperty("locked_by_id", ""));
		connection.Logout(true);
		Assert.Equal("", admin.getItemById("Part", part.getID()).getProperty("locked_by_id", ""));
	}

	[Fact]
	public void Promotes()
	{
		Innovator inn = server.Login();
		Item part = AddPart(inn, "PROMOTE-1");
		// promote returns the item in its new state, and a fresh read shows that state was stored.
		Assert.Equal("Released", part.promote("Released", "done").getProperty("state"));
		Assert.Equal("Released", inn.getItemById("Part", part.getID()).getProperty("state"));
	}

	[Fact]
	public void FetchesDefaultPropertyValues()
	{
		Innovator inn = server.Login();
		// Defines the new ItemType Gadget with two properties that have defaults, red and big.
		inn.applyAML("<AML><Item type='ItemType' action='add'><name>Gadget</name><Relationships>" +
			"<Item type='Property' action='add'><name>color</name><default_value>red</default_value></Item>" +
			"<Item type='Property' action='add'><name>size</name><default_value>big</default_value></Item>" +
			"</Relationships></Item></AML>");
		Item gadget = inn.newItem("Gadget", "add");
		gadget.setProperty("size", "small");
		// With false, only unset properties are filled, so size stays small; with true, set ones
		// are overwritten as well, so size becomes big.
		gadget.fetchDefaultPropertyValues(false);
		Assert.Equal("red", gadget.getProperty("color"));
		Assert.Equal("small", gadget.getProperty("size"));
		gadget.fetchDefaultPropertyValues(true);
		Assert.Equal("big", gadget.getProperty("size"));
	}

	[Fact]
	public void CountsSequences()
	{
		Innovator inn = server.Login();
		int first = int.Parse(inn.getNextSequence("Part Number"));
		// The counter starts from wherever earlier tests left it, so the test checks only that it
		// steps by one.
		Assert.Equal((first + 1).ToString(), inn.getNextSequence("Part Number"));
		Assert.Matches("^[0-9A-F]{32}$", inn.getNewID());
	}

	[Fact]
	public void AppliesSql()
	{
		Innovator inn = server.Login();
		AddPart(inn, "SQL-1", "5");
		// The SQL names Part as a table, and the rows come back as items whose properties are the
		// selected columns.
		Item rows = inn.applySQL("SELECT item_number, cost FROM Part WHERE item_number = 'SQL-1'");
		Assert.Equal("5", rows.getItemByIndex(0).getProperty("cost"));
	}

	[Fact]
	public void ConvertsInTheSessionsLocaleAndZone()
	{
		CultureInfo culture = Thread.CurrentThread.CurrentCulture;
		// The session's locale is expected to follow the thread culture at login, so the culture
		// is set before Login and restored in finally for the tests that follow.
		Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
		try
		{
			Innovator inn = server.Login();
			I18NSessionContext context = inn.getI18NSessionContext();
			Assert.Equal("de-DE", context.GetLocale());
			Assert.Equal("en", context.GetLanguageCode());
			// The session's time zone must be the machine's local zone, so its offset from UTC
			// matches TimeZoneInfo.Local now.
			Assert.Equal((int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes, DateTimeConverter.OffsetBetweenTimeZones(context.GetTimeZone(), null));
			// de-DE writes a decimal comma and groups with dots, so 1.234,5 becomes 1234.5 and 1.5
			// shows as 1,5. short_date is dd.MM.yyyy, and converting from neutral drops the time
			// of day.
			Assert.Equal("1234.5", context.ConvertToNeutral("1.234,5", "decimal"));
			Assert.Equal("1,5", context.ConvertFromNeutral("1.5", "float"));
			Assert.Equal("2026-03-01T00:00:00", context.ConvertToNeutral("01.03.2026", "date", "short_date"));
			Assert.Equal("01.03.2026", context.ConvertFromNeutral("2026-03-01T10:00:00", "date", "short_date"));
			Assert.Equal("dd.MM.yyyy", context.GetUIDatePattern("short_date"));

			Item part = inn.newItem("Part", "add");
			// Each language keeps its own value for name, and both must survive storing and
			// rereading.
			part.setProperty("name", "Teil", "de");
			part.setProperty("name", "Part", "en");
			Assert.Equal("Teil", part.getProperty("name", null, "de"));
			Assert.Equal("Part", part.getProperty("name", null, "en"));
			Item stored = inn.getItemById("Part", part.apply().getID());
			Assert.Equal("Teil", stored.getProperty("name", null, "de"));
			Assert.Equal("Part", stored.getProperty("name", null, "en"));
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = culture;
		}
	}

	[Fact]
	public void ListsTheUsersAliases()
	{
		Innovator inn = server.Login();
		string identity = inn.getItemByKeyedName("Identity", "Administrators").getID();
		// The expected alias list is exactly the ID of the Administrators identity.
		Assert.Equal(identity, inn.getUserAliases());
	}
}
