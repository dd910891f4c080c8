/*
 * Exercises file vault behaviour against the shared server fixture, which the "server" collection
 * hands to each test through the constructor. Each test logs in, writes a local source file with
 * WriteFile, attaches it to a new item and checks what the server returns. Checks cover the round
 * trip from upload through checkout, the default vault chosen on attach, and refusals for an
 * unsafe filename or a non-File item.
 */
using System;
using System.IO;
using Aras.IOM;
using Xunit;

[Collection("server")]
public class VaultTests
{
	private readonly ServerFixture server;

	public VaultTests(ServerFixture server)
	{
		this.server = server;
	}

	/// <summary>
	/// Each call makes its own GUID-named subfolder of server.Folder, so repeated names such as
	/// "b.txt" never overwrite one another; the full path returned is what attachPhysicalFile
	/// takes.
	/// </summary>
	private string WriteFile(string name, byte[] bytes)
	{
		string dir = Path.Combine(server.Folder, Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		string path = Path.Combine(dir, name);
		File.WriteAllBytes(path, bytes);
		return path;
	}

	[Fact]
	public void UploadsOnApplyAndDownloadsOnCheckout()
	{
		Innovator inn = server.Login();
		byte[] bytes = new byte[3000];
		// Seed 7 makes the 3000 bytes repeatable, and the byte-for-byte comparison after checkout
		// proves the content survived the round trip.
		new Random(7).NextBytes(bytes);
		Item file = inn.newItem("File", "add");
		file.setProperty("filename", "drawing.bin");
		file.attachPhysicalFile(WriteFile("drawing.bin", bytes));
		Item stored = file.apply();
		Assert.False(stored.isError(), stored.ToString());
		Assert.Equal("3000", stored.getProperty("file_size"));

		// A fresh empty folder means the file read below can only have been written by checkout.
		string target = Path.Combine(server.Folder, Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(target);
		Item checkedOut = inn.getItemById("File", stored.getID()).checkout(target);
		Assert.False(checkedOut.isError(), checkedOut.ToString());
		Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(target, "drawing.bin")));
	}

	[Fact]
	public void AttachTakesTheUsersDefaultVault()
	{
		HttpServerConnection connection = server.Connect();
		Item user = connection.Login();
		Item file = IomFactory.CreateInnovator(connection).newItem("File", "add");
		file.attachPhysicalFile(WriteFile("a.txt", new byte[] { 1 }));
		// Builds the Innovator from the same connection whose Login returned user, so
		// default_vault is read from the account that did the attach.
		Assert.Equal(user.getProperty("default_vault"), file.getRelationships("Located").getItemByIndex(0).getRelatedItemID());
	}

	[Fact]
	public void CheckoutRefusesANameOutsideTheFolderAndAnItemThatIsNoFile()
	{
		Innovator inn = server.Login();
		Item file = inn.newItem("File", "add");
		// Checked out into server.Folder/inside, "../escape.txt" would land directly in
		// server.Folder, which is exactly the path asserted absent below.
		file.setProperty("filename", "../escape.txt");
		file.attachPhysicalFile(WriteFile("escape.txt", new byte[] { 1, 2 }));
		Item stored = file.apply();
		Item result = inn.getItemById("File", stored.getID()).checkout(Path.Combine(server.Folder, "inside"));
		Assert.True(result.isError());
		Assert.False(File.Exists(Path.Combine(server.Folder, "escape.txt")));

		Item part = inn.newItem("Part", "add");
		// Assert.Throws requires the exact Exception type, not a subclass.
		Assert.Throws<Exception>(() => part.attachPhysicalFile(WriteFile("b.txt", new byte[] { 1 })));
		Assert.Throws<Exception>(() => part.checkout(server.Folder));
	}
}
